/*
 * Harmony patches that tie the mod into the game. Item registration follows each place the game
 * builds its item and prefab tables, and language setup. At game start, commands are registered,
 * then taming, herd and riding species are set up in that order inside one try, so an exception is
 * logged and skips the setups after it. Other patches add a Link to each tameable character,
 * extend hover texts, take over leash item use, keep leashed creatures' targets and movement
 * within leash reach, feed hits into assist, follow teleports, let creatures pull carts, and block
 * input while the mod window is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Leash;

/// <summary>
/// Items are registered after both Awake and CopyOtherDB, so they are present however the ObjectDB
/// gets filled.
/// </summary>
[HarmonyPatch(typeof(ObjectDB), "Awake")]
internal static class ObjectDBAwake
{
    static void Postfix(ObjectDB __instance) => Item.Register(__instance);
}

[HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
internal static class ObjectDBCopy
{
    static void Postfix(ObjectDB __instance) => Item.Register(__instance);
}

/// <summary>
/// Registers the mod's prefabs into the network scene as it wakes.
/// </summary>
[HarmonyPatch(typeof(ZNetScene), "Awake")]
internal static class ZNetSceneAwake
{
    static void Postfix(ZNetScene __instance) => Item.Register(__instance);
}

/// <summary>
/// Runs after each language setup, so switching language adds the mod's words again.
/// </summary>
[HarmonyPatch(typeof(Localization), "SetupLanguage")]
internal static class Words
{
    static void Postfix(Localization __instance, string language) => Item.Words(__instance, language);
}

/// <summary>
/// Priority.Last makes this postfix run after other Game.Start postfixes; Commands.Register sits
/// outside the try and is not guarded.
/// </summary>
[HarmonyPatch(typeof(Game), "Start")]
[HarmonyPriority(Priority.Last)]
internal static class GameStart
{
    static void Postfix()
    {
        Commands.Register();
        try
        {
            if (ZNetScene.instance != null)
            {
                Taming.Augment(ZNetScene.instance);
                Herds.Augment(ZNetScene.instance);
                Riding.Augment(ZNetScene.instance);
            }
        }
        catch (Exception risk) { Plugin.Warn("species: " + risk); }
    }
}

[HarmonyPatch(typeof(Tameable), "Awake")]
internal static class TameableAwake
{
    static void Postfix(Tameable __instance)
    {
        // Each tameable character gets one Link; the check stops a second one being added.
        if (__instance.GetComponent<Character>() != null && __instance.GetComponent<Link>() == null)
            __instance.gameObject.AddComponent<Link>();
    }
}

[HarmonyPatch(typeof(Tameable), "GetHoverText")]
internal static class TameableHover
{
    /// <summary>
    /// Refresh runs before any link state is read; exceptions go to the debug log so a failure
    /// never breaks the hover text.
    /// </summary>
    static void Postfix(Tameable __instance, ref string __result)
    {
        try
        {
            Player player = Player.m_localPlayer;
            Link link = __instance.GetComponent<Link>();
            if (player == null || link == null || link.character == null || link.character.IsDead()) return;
            link.Refresh();
            string key = Plugin.Hint(Plugin.LeashKey.Value.ToString());
            // Length prints rounded, so 8.4 m shows as "8 m"; lasso strain 0.734 shows as 73%.
            if (link.Mine)
            {
                string state = link.Tied ? Plugin.T("на привязи", "tied") : Commands.Name(link.command);
                string name = Localization.instance.Localize(Item.Of(link.kind).token);
                __result += "\n" + Plugin.T(string.Format("{0}, {1:0} м, {2}", name, link.length, state), string.Format("{0}, {1:0} m, {2}", name, link.length, state));
                if (link.kind == Kind.Lasso && link.Wild)
                    __result += Plugin.T(string.Format(" — натяжение {0:0}%", link.strain * 100f), string.Format(" — strain {0:0}%", link.strain * 100f));
                __result += "\n" + key + (link.Tied ? Plugin.T(" забрать с привязи", " take it off the post") : Plugin.T(" снять поводок", " unleash"));
            }
            else if (link.Leashed)
                __result += "\n" + Plugin.T("на поводке у ", "on the leash of ") + (link.holderPlayer != null ? link.holderPlayer.GetPlayerName() : Plugin.T("другого игрока", "another player"));
            else if (Leash.CanLeash(link) && Item.Count(player) > 0)
                __result += "\n" + key + Plugin.T(" пристегнуть поводок", " leash")
                    + (Item.FreeOf(player, new[] { Kind.Rope, Kind.Strap, Kind.Chain }).Count == 0 ? Plugin.T(" (все поводки заняты)", " (all leashes in use)") : "");
            else if (link.Wild && Item.FreeOf(player, new[] { Kind.Lasso }).Count > 0)
                __result += "\n" + key + Plugin.T(" набросить лассо", " throw the lasso");
            if (link.Wild && Taming.Trapped(link.character))
                __result += "\n<color=orange>" + Plugin.T("напуган: заперт", "frightened: shut in") + "</color>";
            if (link.Wild && link.Young)
                __result += "\n" + Plugin.T("детёныш: приручается легко", "young: easy to tame");
            // The calm warning shows only for wild adults while taming rules and hard taming are
            // both on and no calming bait is active.
            if (link.Wild && !link.Young && Plugin.On(Plugin.TamingRules) && Plugin.On(Plugin.HardTaming) && !Bait.Calm(link.character))
                __result += "\n<color=#E0B050>" + Plugin.T("не успокоен: приручение стоит — нужна успокаивающая приманка", "not calm: taming stands still - it needs a calming bait") + "</color>";
            __result += Husbandry.Hover(link);
            if (Plugin.On(Plugin.TraitsOn) && link.nview.GetZDO().GetBool(Traits.KSet, false))
                __result += "\n<color=#c8c8c8>" + Traits.Describe(Traits.Read(link.nview.GetZDO())) + "</color>";
            if (link.Wild)
            {
                float calm = Bait.CalmLeft(link.character);
                if (calm > 0f)
                    __result += "\n" + Plugin.T(string.Format("успокоен приманкой: {0:0} с", calm), string.Format("calmed by bait: {0:0} s", calm));
            }
        }
        catch (Exception risk) { Plugin.Debug("hover: " + risk.Message); }
    }
}

[HarmonyPatch(typeof(Tameable), "UseItem")]
internal static class TameableUseItem
{
    /// <summary>
    /// Other items, and items used by anyone but the local player, pass through; a leash item used
    /// by the local player throws a lasso or toggles the leash, reports success and skips the
    /// game's UseItem.
    /// </summary>
    static bool Prefix(Tameable __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
    {
        if (!Item.Is(item) || !(user is Player player) || player != Player.m_localPlayer) return true;
        if (Item.Of(item).kind == Kind.Lasso) Lasso.Throw(player);
        else Plugin.Toggle(player, __instance.GetComponent<Link>(), item);
        __result = true;
        return false;
    }
}

/// <summary>A leashed creature only goes for targets within the reach of its leash.</summary>
[HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
internal static class MonsterTarget
{
    /// <summary>
    /// Needs a ground anchor; an assist target is dropped once its time runs out or it dies, and
    /// while within reach it overrides the current target.
    /// </summary>
    static void Postfix(MonsterAI __instance)
    {
        Link link = Link.Of(__instance);
        if (link == null || !link.Leashed || !link.GroundAnchor(out Vector3 ground)) return;
        V3 anchor = Planet.ToV(ground);
        float reach = link.Reach;
        if (link.assist != null)
        {
            if (Time.time > link.assistUntil || link.assist.IsDead()) link.assist = null;
            else if (LeashMath.InReach(Planet.ToV(link.assist.transform.position), anchor, reach, Leash.Strike(link, link.assist)))
                __instance.m_targetCreature = link.assist;
        }
        Character target = __instance.m_targetCreature;
        // Targets beyond leash reach plus strike distance are cleared; static targets use strike
        // distance without a target character.
        if (target != null && !LeashMath.InReach(Planet.ToV(target.transform.position), anchor, reach, Leash.Strike(link, target)))
            __instance.m_targetCreature = null;
        StaticTarget target2 = __instance.m_targetStatic;
        if (target2 != null && !LeashMath.InReach(Planet.ToV(target2.transform.position), anchor, reach, Leash.Strike(link, null)))
            __instance.m_targetStatic = null;
    }
}

/// <summary>A leashed creature is walked back toward its anchor when the leash draws tight.</summary>
[HarmonyPatch]
internal static class Walk
{
    static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(MonsterAI), "UpdateAI");
        yield return AccessTools.Method(typeof(AnimalAI), "UpdateAI");
    }

    /// <summary>
    /// Acts only when the game's UpdateAI returned true and the creature is leashed, not ridden,
    /// pinned, jerked by a lasso, or heading for food.
    /// </summary>
    static void Postfix(BaseAI __instance, float dt, bool __result)
    {
        if (!__result) return;
        Link link = Link.Of(__instance);
        if (link == null || !link.Leashed || link.Ridden || Teleport.Pinned(link) || Lasso.Jerking(link) || link.foodTarget != null || !link.GroundAnchor(out Vector3 anchor)) return;
        float across = Leash.Across(link, anchor);
        float reach = link.Reach;
        bool fighting = link.monster != null && (link.monster.m_targetCreature != null || link.monster.m_targetStatic != null);
        // With reach 10 an idle creature is walked back past 8.5 m and a fighting one past 10 m,
        // and either runs beyond 9.5 m.
        if (across > reach * (fighting ? 1f : .85f))
        {
            __instance.MoveTo(dt, anchor, 0f, across > reach * .95f);
            return;
        }
        // Animals and wild monsters being led trail the anchor once 3 m away, running beyond 60%
        // of reach.
        if ((link.monster == null || link.Wild) && link.Led && across > 3f)
        {
            __instance.MoveTo(dt, anchor, 0f, across > reach * .6f);
            return;
        }
        // A led creature not fighting stops when within its radius plus 2 m of the anchor while
        // held by a player.
        if (link.Led && !fighting && link.holderPlayer != null && across < link.character.GetRadius() + 2f)
            __instance.StopMoving();
    }
}

[HarmonyPatch(typeof(Character), "Damage")]
internal static class HolderHits
{
    /// <summary>
    /// A hit by the local player on an untamed creature marks that creature for assist; exceptions
    /// are ignored so damage goes on.
    /// </summary>
    static void Prefix(Character __instance, HitData hit)
    {
        Player player = Player.m_localPlayer;
        if (player == null || hit == null || __instance == player) return;
        try
        {
            if (hit.GetAttacker() == player && !__instance.IsTamed()) Leash.Assist(__instance, false);
        }
        catch { }
    }
}

[HarmonyPatch(typeof(Character), "ApplyDamage")]
internal static class HolderHurt
{
    /// <summary>
    /// Whoever damages the local player is marked for assist.
    /// </summary>
    static void Prefix(Character __instance, HitData hit)
    {
        if (__instance != Player.m_localPlayer || hit == null) return;
        try
        {
            Character attacker = hit.GetAttacker();
            if (attacker != null && attacker != __instance) Leash.Assist(attacker, false);
        }
        catch { }
    }
}

[HarmonyPatch(typeof(Player), "TeleportTo")]
internal static class PlayerTeleport
{
    static void Postfix(Player __instance, Vector3 pos, Quaternion rot, bool __result)
    {
        // Followed only when TeleportTo reports success.
        if (__result) Teleport.Started(__instance, pos, rot);
    }
}

[HarmonyPatch(typeof(Vagon), "CanAttach")]
internal static class CartCanAttach
{
    static void Postfix(Vagon __instance, GameObject go, ref bool __result)
    {
        // Cart.Fits receives the game's result and replaces it only when it returns true.
        bool fits = __result;
        if (Cart.Fits(__instance, go, ref fits)) __result = fits;
    }
}

[HarmonyPatch(typeof(Vagon), "DetachAll")]
internal static class CartDetachAll
{
    /// <summary>
    /// Replaces the game's DetachAll: every cart not pulled by a creature is detached, and the
    /// original is skipped.
    /// </summary>
    static bool Prefix()
    {
        foreach (Vagon cart in Vagon.m_instances.ToArray())
            if (!Cart.PulledByCreature(cart)) cart.Detach();
        return false;
    }
}

[HarmonyPatch(typeof(Vagon), "Interact")]
internal static class CartInteract
{
    static bool Prefix(Vagon __instance, Humanoid character, bool hold, ref bool __result)
    {
        // Holding and carts without a creature go to the game; otherwise the owner unhitches,
        // anyone else gets a message, and the interaction counts as handled.
        if (hold) return true;
        ZDOID horse = Cart.HorseOf(__instance);
        if (horse.IsNone()) return true;
        GameObject found = ZNetScene.instance.FindInstance(horse);
        Link link = found != null ? found.GetComponent<Link>() : null;
        if (link != null && link.Mine)
        {
            Cart.Unhitch(link);
            character.Message(MessageHud.MessageType.Center, Plugin.T("Телега выпряжена", "The cart is unhitched"));
        }
        else character.Message(MessageHud.MessageType.Center, Plugin.T("Телегу тянет зверь", "A creature pulls this cart"));
        __result = true;
        return false;
    }
}

[HarmonyPatch(typeof(Vagon), "GetHoverText")]
internal static class CartHover
{
    static void Postfix(Vagon __instance, ref string __result)
    {
        try
        {
            // Offers unhitching on a pulled cart, or hitching when one of the player's led, tame,
            // unhitched creatures is available.
            string key = Plugin.Hint(Plugin.LeashKey.Value.ToString());
            if (!Cart.HorseOf(__instance).IsNone())
                __result += "\n" + key + Plugin.T(" выпрячь зверя", " unhitch the creature");
            else if (Leash.Mine.Any(l => l.Led && !l.Hitched && !l.Wild))
                __result += "\n" + key + Plugin.T(" запрячь зверя", " hitch your creature");
        }
        catch { }
    }
}

[HarmonyPatch(typeof(ZInput), "GetMouseScrollWheel")]
internal static class CommandWheel
{
    static void Postfix(ref float __result)
    {
        // The wheel reads zero while the command or bait key is held, unless the command text is
        // being read.
        if ((Commands.Held || Bait.Held) && !Commands.Reading) __result = 0f;
    }
}

[HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
internal static class WindowCursor
{
    static void Postfix()
    {
        // While the window is open, the cursor is unlocked and shown again after each camera
        // capture update.
        if (!Window.Open) return;
        ZCursor.LockState = CursorLockMode.None;
        ZCursor.Show();
    }
}

[HarmonyPatch(typeof(Player), "TakeInput")]
internal static class WindowPlayerInput
{
    static void Postfix(ref bool __result)
    {
        // Player input is refused while the window is open; the look input below is refused the
        // same way.
        if (Window.Open) __result = false;
    }
}

[HarmonyPatch(typeof(PlayerController), "TakeInput")]
internal static class WindowLookInput
{
    static void Postfix(ref bool __result)
    {
        if (Window.Open) __result = false;
    }
}
