using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Bag = System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<UnityEngine.GameObject, int>>;

namespace Leash;

/// <summary>The item catalogue and its names are built in the object DB.</summary>
[HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
static class ObjectDBAwake
{
    /// <summary>
    /// Register is reached from ObjectDB.Awake, CopyOtherDB and ZNetScene.Awake, so it can run more
    /// than once and must accept repeat calls.
    /// </summary>
    static void Postfix(ObjectDB __instance) => Item.Register(__instance);
}

[HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
static class ObjectDBCopy
{
    static void Postfix(ObjectDB __instance) => Item.Register(__instance);
}

[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
static class ZNetSceneAwake
{
    static void Postfix(ZNetScene __instance) => Item.Register(__instance);
}

/// <summary>Names and descriptions in the chosen language.</summary>
[HarmonyPatch(typeof(Localization), nameof(Localization.SetupLanguage))]
static class Words
{
    static void Postfix(Localization __instance, string language) => Item.Words(__instance, language);
}

/// <summary>By now every creature prefab and effect the mod borrows exists.</summary>
[HarmonyPatch(typeof(Game), nameof(Game.Start))]
[HarmonyPriority(Priority.Last)]
static class GameStart
{
    /// <summary>
    /// Priority.Last makes this run after other postfixes on Game.Start.
    /// </summary>
    static void Postfix()
    {
        Commands.Register();
        Breeds.Register();
        // Only species augmenting is guarded: a failure there logs a warning, while the two
        // registrations above are not caught.
        try
        {
            if (ZNetScene.instance != null)
            {
                Taming.Augment(ZNetScene.instance);
                Herds.Augment(ZNetScene.instance);
                Riding.Augment(ZNetScene.instance);
            }
        }
        catch (System.Exception e) { Plugin.Warn("species: " + e); }
    }
}

/// <summary>Every tameable creature gets a link, so it can be leashed.</summary>
[HarmonyPatch(typeof(Tameable), nameof(Tameable.Awake))]
static class TameableAwake
{
    static void Postfix(Tameable __instance)
    {
        // A link is added only to a character, and never a second one.
        if (__instance.GetComponent<Character>() != null && __instance.GetComponent<Link>() == null)
            __instance.gameObject.AddComponent<Link>();
    }
}

/// <summary>Hovering a creature that can be led tells how, and what it is currently doing.</summary>
[HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
static class TameableHover
{
    static void Postfix(Tameable __instance, ref string __result)
    {
        try
        {
            Player player = Player.m_localPlayer;
            Link link = __instance.GetComponent<Link>();
            if (player == null || link == null || link.character == null || link.character.IsDead()) return;
            link.Refresh();

            string key = Plugin.Hint(Plugin.LeashKey.Value.ToString());
            if (link.Mine)
            {
                string how = link.Tied ? Plugin.T("на привязи", "tied") : Commands.Name(link.command);
                __result += "\n" + Plugin.T(
                    $"{Localization.instance.Localize(Item.Of(link.kind).token)}, {link.length:0} м, {how}",
                    $"{Localization.instance.Localize(Item.Of(link.kind).token)}, {link.length:0} m, {how}");
                // Strain is a fraction shown as a percentage, so 0.42 reads "42%". It is shown
                // only while a lasso holds a wild creature.
                if (link.kind == Kind.Lasso && link.Wild)
                    __result += Plugin.T($" — натяжение {link.strain * 100f:0}%", $" — strain {link.strain * 100f:0}%");
                __result += "\n" + key + (link.Tied ? Plugin.T(" забрать с привязи", " take it off the post")
                                                    : Plugin.T(" снять поводок", " unleash"));
            }
            else if (link.Leashed)
                __result += "\n" + Plugin.T("на поводке у ",
                    "on the leash of ") + (link.holderPlayer != null ? link.holderPlayer.GetPlayerName() : Plugin.T("другого игрока", "another player"));
            else if (Leash.CanLeash(link) && Item.Count(player) > 0)
                __result += "\n" + key + Plugin.T(" пристегнуть поводок",
                    " leash") + (Item.FreeOf(player, Kind.Rope, Kind.Strap, Kind.Chain).Count == 0 ? Plugin.T(" (все поводки заняты)", " (all leashes in use)") : "");
            else if (link.Wild && Item.FreeOf(player, Kind.Lasso).Count > 0)
                __result += "\n" + key + Plugin.T(" набросить лассо", " throw the lasso");

            if (link.Wild && Taming.Trapped(link.character))
                __result += "\n<color=orange>" + Plugin.T("напуган: заперт", "frightened: shut in") + "</color>";
            if (link.Wild && link.Young)
                __result += "\n" + Plugin.T("детёныш: приручается легко", "young: easy to tame");
            if (link.Wild && !link.Young && Plugin.On(Plugin.TamingRules) && Plugin.On(Plugin.HardTaming) && !Bait.Calm(link.character))
                __result += "\n<color=#E0B050>" + Plugin.T(
                    "не успокоен: приручение стоит — нужна успокаивающая приманка",
                    "not calm: taming stands still - it needs a calming bait") + "</color>";
            ItemDrop.ItemData offered = Bait.InHand(player);
            if (offered != null && Bait.FeedTarget(player, offered) == link)
                __result += "\n" + Plugin.Hint(Plugin.T("ЛКМ", "LMB")) + "/" + Plugin.Hint(Localization.instance.Localize("$KEY_Use")) + Plugin.T(" покормить с руки: успокоится дольше"," feed from the hand: calms it longer");
            __result += Husbandry.Timers(link);
            __result += Husbandry.Hover(link);
            if (Plugin.On(Plugin.TraitsOn) && link.nview.GetZDO().GetBool(Traits.KSet, false))
                __result += "\n<color=#c8c8c8>" + Traits.Describe(Traits.Read(link.nview.GetZDO())) + "</color>";
            __result += Breeds.Hover(link);
            if (link.diet != null)
            {
                List<ItemDrop> kinds = Taming.FoodsOfPrefab(Utils.GetPrefabName(link.gameObject));
                __result += "\n<color=#E0B050>" + Plugin.T(
                    $"разборчив в еде: ест {link.diet.Count} из {kinds?.Count ?? link.diet.Count} кормов вида",
                    $"picky: eats {link.diet.Count} of its kind's {kinds?.Count ?? link.diet.Count} foods") + "</color>";
            }
            // Hunger is kept in seconds. 5400 s shows as 1.5 h, and nothing shows below half an
            // hour.
            float starved = Traits.Hunger(link.nview.GetZDO()) / 3600f;
            if (Plugin.On(Plugin.TraitsOn) && !link.Wild && starved >= 0.5f)
                __result += "\n<color=#E0B050>" + Plugin.T(
                    $"голодал: {starved:0.0} ч — потомство слабее", $"went hungry: {starved:0.0} h - weaker young") + "</color>";
            float meal = Traits.MealTierOf(link.nview.GetZDO());
            if (Plugin.On(Plugin.TraitsOn) && !link.Wild && meal > 0f)
                __result += "\n<color=#c8c8c8>" + Plugin.T(
                    $"корм: уровень {meal:0.0} (лучше корм — сильнее потомство)",
                    $"fed on: tier {meal:0.0} (better food, stronger young)") + "</color>";
            if (Plugin.On(Plugin.HandFeedOn))
                __result += "\n<color=#9AA4AE>" + Plugin.Hint("1-9") + Plugin.T(" покормить с рук едой из ячейки", " feed it from the hand: food from that slot") + "</color>";

            if (link.Wild)
            {
                float calm = Bait.CalmLeft(link.character);
                if (calm > 0f) __result += "\n" + Plugin.T($"успокоен приманкой: {calm:0} с", $"calmed by bait: {calm:0} s");
            }
        }
        catch (System.Exception e) { Plugin.Debug("hover: " + e.Message); }
    }
}

/// <summary>
/// Using a leash on a creature leashes or unleashes it; using a lasso throws it.
/// Anyone but the local player falls back to the game's own handling.
/// </summary>
[HarmonyPatch(typeof(Tameable), nameof(Tameable.UseItem))]
static class TameableUseItem
{
    /// <summary>
    /// Skipping the original does not skip postfixes on UseItem. Because __result is set true,
    /// SaddleRefused and HandFeed see it and return early.
    /// </summary>
    static bool Prefix(Tameable __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
    {
        if (!Item.Is(item))
            return true;
        // Only the local player's use is handled here; everyone else gets the game's behaviour.
        if (!(user is Player player) || player != Player.m_localPlayer)
            return true;
        if (Item.Of(item).kind == Kind.Lasso)
            Lasso.Throw(player);
        else
            Plugin.Toggle(player, __instance.GetComponent<Link>(), item);
        __result = true;
        return false;
    }
}

/// <summary>
/// A leashed creature takes up the target it was sent to assist against while it is
/// within reach, and drops any target the leash won't let it reach.
/// </summary>
[HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateTarget))]
static class MonsterTarget
{
    static void Postfix(MonsterAI __instance)
    {
        Link link = Link.Of(__instance);
        if (link == null || !link.Leashed || !link.GroundAnchor(out Vector3 anchor)) return;
        V3 anchor3 = Planet.ToV(anchor);
        float reach = link.Reach;

        if (link.assist != null)
        {
            // The assist target lapses at assistUntil or on death. Until then it is forced only
            // while within reach.
            if (Time.time > link.assistUntil || link.assist.IsDead()) link.assist = null;
            else if (LeashMath.InReach(Planet.ToV(link.assist.transform.position), anchor3, reach, Leash.Strike(link, link.assist)))
                __instance.m_targetCreature = link.assist;
        }

        Character target = __instance.m_targetCreature;
        // Any target, including one the game picked, is dropped once the leash cannot bring the
        // creature to it.
        if (target != null && !LeashMath.InReach(Planet.ToV(target.transform.position), anchor3, reach, Leash.Strike(link, target)))
            __instance.m_targetCreature = null;

        StaticTarget staticTarget = __instance.m_targetStatic;
        if (staticTarget != null && !LeashMath.InReach(Planet.ToV(staticTarget.transform.position), anchor3, reach, Leash.Strike(link, null)))
            __instance.m_targetStatic = null;
    }
}

/// <summary>
/// Keeps a leashed creature within reach of its anchor, walks it while it is led,
/// and keeps a follower from crowding its holder.
/// </summary>
[HarmonyPatch]
static class Walk
{
    static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(MonsterAI), nameof(MonsterAI.UpdateAI));
        yield return AccessTools.Method(typeof(AnimalAI), nameof(AnimalAI.UpdateAI));
    }

    static void Postfix(BaseAI __instance, float dt, bool __result)
    {
        // Nothing is done when the game's UpdateAI returned false.
        if (!__result) return;
        Link link = Link.Of(__instance);
        // Flee is tried before the null check, so it must accept a creature that has no link.
        if (Feeding.Flee(__instance, link, dt)) return;
        // Each of these cases means something else is moving the creature, so the leash leaves it
        // alone.
        if (link == null || !link.Leashed || link.Ridden || Teleport.Pinned(link) || Lasso.Jerking(link) || link.foodTarget != null
            || !link.GroundAnchor(out Vector3 anchor)) return;
        float across = Leash.Across(link, anchor);
        float reach = link.Reach;
        bool brawling = link.monster != null && (link.monster.m_targetCreature != null || link.monster.m_targetStatic != null);

        // Pull-back starts at 85% of reach while idle and at full reach while fighting. The
        // creature runs past 95%. With reach 10: idle, it walks back beyond 8.5 m and runs beyond
        // 9.5 m; fighting, it is pulled back only beyond 10 m, and then always runs.
        if (across > reach * (brawling ? 1f : 0.85f))
        {
            __instance.MoveTo(dt, anchor, 0f, across > reach * 0.95f);
            return;
        }
        // A creature without monster AI, or a wild one, is also led to the holder beyond 3 m. It
        // runs past 60% of reach, so beyond 6 m for reach 10.
        if (link.monster == null || link.Wild)
        {
            if (link.Led && across > 3f)
            {
                __instance.MoveTo(dt, anchor, 0f, across > reach * 0.6f);
                return;
            }
        }
        // This gives personal space around the holder. Inside body + 0.6 the creature steps 2 m
        // away; between that and body + 1.5 it stops.
        if (link.Led && !brawling && link.holderPlayer != null && across < link.Body + 1.5f)
        {
            if (across < link.Body + 0.6f)
            {
                Vector3 up = Planet.Up(anchor);
                Vector3 leave = link.transform.position - anchor;
                // The part of the offset along the local up at the anchor is removed, so the step
                // away runs along the ground.
                leave -= up * Vector3.Dot(leave, up);
                // When the creature stands on or directly over the anchor the offset has no
                // direction, so it backs off instead.
                if (leave.sqrMagnitude < 0.01f) leave = -link.transform.forward;
                __instance.MoveTo(dt, link.transform.position + leave.normalized * 2f, 0.2f, false);
            }
            else __instance.StopMoving();
        }
    }
}

/// <summary>A creature the holder hits is one their animal is sent to go for.</summary>
[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
static class HolderHits
{
    static void Prefix(Character __instance, HitData hit)
    {
        Player holder = Player.m_localPlayer;
        // Hits on the holder are left to HolderHurt.
        if (holder == null || hit == null || __instance == holder) return;
        try
        {
            Character attacker = hit.GetAttacker();
            // Tamed creatures are never made assist targets.
            if (attacker == holder && !__instance.IsTamed()) Leash.Assist(__instance, false);
        }
        catch { }
    }
}

/// <summary>...and so is one that hurts the holder.</summary>
[HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
static class HolderHurt
{
    static void Prefix(Character __instance, HitData hit)
    {
        if (__instance != Player.m_localPlayer || hit == null) return;
        try
        {
            Character attacker = hit.GetAttacker();
            // Self-inflicted damage is ignored.
            if (attacker != null && attacker != __instance) Leash.Assist(attacker, false);
        }
        catch { }
    }
}

/// <summary>A teleport pulls leashed followers along.</summary>
[HarmonyPatch(typeof(Player), nameof(Player.TeleportTo))]
static class PlayerTeleport
{
    static void Postfix(Player __instance, Vector3 pos, Quaternion rot, bool __result)
    {
        // Followers are pulled along only when the teleport went ahead.
        if (__result) Teleport.Started(__instance, pos, rot);
    }
}

/// <summary>A creature may be hitched to a cart.</summary>
[HarmonyPatch(typeof(Vagon), nameof(Vagon.CanAttach))]
static class CartCanAttach
{
    static void Postfix(Vagon __instance, GameObject go, ref bool __result)
    {
        // The result goes through a copy, so __result changes only when Fits returns true.
        // Whatever Fits writes to ok on a false return is dropped.
        bool ok = __result;
        if (Cart.Fits(__instance, go, ref ok)) __result = ok;
    }
}

/// <summary>Detaching all carts leaves those pulled by a creature hitched.</summary>
[HarmonyPatch(typeof(Vagon), nameof(Vagon.DetachAll))]
static class CartDetachAll
{
    static bool Prefix()
    {
        // The loop runs over a copy so it does not depend on the instance list staying unchanged
        // during Detach. Returning false means the game's own DetachAll never runs.
        foreach (Vagon v in Vagon.m_instances.ToArray()) if (!Cart.PulledByCreature(v)) v.Detach();
        return false;
    }
}

/// <summary>A hitched creature holds its cart: pressing use unhitches it.</summary>
[HarmonyPatch(typeof(Vagon), nameof(Vagon.Interact))]
static class CartInteract
{
    static bool Prefix(Vagon __instance, Humanoid character, bool hold, ref bool __result)
    {
        // Holding use is left to the game. So is a cart with no creature hitched.
        if (hold) return true;
        ZDOID horse = Cart.HorseOf(__instance);
        if (horse.IsNone()) return true;
        GameObject obj = ZNetScene.instance.FindInstance(horse);
        var link = obj != null ? obj.GetComponent<Link>() : null;
        if (link != null && link.Mine)
        {
            Cart.Unhitch(link);
            character.Message(MessageHud.MessageType.Center, Plugin.T("Телега выпряжена", "The cart is unhitched"));
        }
        else character.Message(MessageHud.MessageType.Center, Plugin.T("Телегу тянет зверь", "A creature pulls this cart"));
        // A cart pulled by a creature swallows the press even when it is someone else's; only the
        // message differs.
        __result = true;
        return false;
    }
}

/// <summary>The cart says what the leashed creature in front of it can do.</summary>
[HarmonyPatch(typeof(Vagon), nameof(Vagon.GetHoverText))]
static class CartHover
{
    static void Postfix(Vagon __instance, ref string __result)
    {
        try
        {
            string key = Plugin.Hint(Plugin.LeashKey.Value.ToString());
            if (!Cart.HorseOf(__instance).IsNone())
                __result += "\n" + key + Plugin.T(" выпрячь зверя", " unhitch the creature");
            else if (Leash.Mine.Any(l => l.Led && !l.Hitched && !l.Wild))
                __result += "\n" + key + Plugin.T(" запрячь зверя", " hitch your creature");
        }
        catch { }
    }
}

/// <summary>While the command or bait key is held, the wheel does not scroll the toolbar unless commands are being read from it.</summary>
[HarmonyPatch(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel))]
static class CommandWheel
{
    static void Postfix(ref float __result)
    {
        // The wheel value is zeroed, not consumed, so other readers also see no scroll.
        if ((Commands.Held || Bait.Held) && !Commands.Reading) __result = 0f;
    }
}

/// <summary>
/// This runs after the camera's capture, so the cursor stays free and shown while the window is
/// open.
/// </summary>
[HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
static class WindowCursor
{
    static void Postfix()
    {
        if (!Window.Open) return;
        ZCursor.LockState = CursorLockMode.None;
        ZCursor.Show();
    }
}

/// <summary>
/// While the window is open, character input is refused.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.TakeInput))]
static class WindowPlayerInput
{
    static void Postfix(ref bool __result)
    {
        if (Window.Open) __result = false;
    }
}

/// <summary>
/// Look input is refused likewise.
/// </summary>
[HarmonyPatch(typeof(PlayerController), nameof(PlayerController.TakeInput))]
static class WindowLookInput
{
    static void Postfix(ref bool __result)
    {
        if (Window.Open) __result = false;
    }
}

/// <summary>Escape closes our window, not the game's pause menu.</summary>
[HarmonyPatch(typeof(Menu), nameof(Menu.Update))]
static class WindowEscape
{
    /// <summary>
    /// Only the frame with Escape skips the menu's Update; all other frames run it.
    /// </summary>
    static bool Prefix()
    {
        if (!Window.Open || !ZInput.GetKeyDown(KeyCode.Escape, false)) return true;
        Window.Open = false;
        return false;
    }
}

/// <summary>Bait counts as food the creature can eat.</summary>
[HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.CanConsume))]
static class BaitEatable
{
    static void Postfix(MonsterAI __instance, ItemDrop.ItemData item, ref bool __result)
    {
        // The game's answer can only be widened, never narrowed.
        if (!__result && Bait.Eats(__instance, item)) __result = true;
    }
}

/// <summary>
/// When no food is found nearby, bait farther away may still be noticed.
/// </summary>
[HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.FindClosestConsumableItem))]
static class BaitNoticed
{
    static void Postfix(MonsterAI __instance, ref ItemDrop __result)
    {
        // Bait farther away is searched for only when the game found nothing.
        if (__result != null) return;
        try { __result = Bait.Farther(__instance); }
        catch (System.Exception e) { Plugin.Debug("bait: " + e.Message); }
    }
}

/// <summary>Eaten bait is accounted for.</summary>
[HarmonyPatch(typeof(Tameable), nameof(Tameable.OnConsumedItem))]
static class BaitEaten
{
    static void Postfix(Tameable __instance, ItemDrop item)
    {
        try
        {
            Bait.Ate(__instance, item);
        }
        catch { }
    }
}

/// <summary>A calm wild creature drops its targets and its alert.</summary>
[HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateTarget))]
static class BaitCalm
{
    /// <summary>
    /// The higher priority makes this postfix run before MonsterTarget on the same method. Calming
    /// clears targets first, and the leash rules then act on what remains.
    /// </summary>
    [HarmonyPriority(Priority.HigherThanNormal + 100)]
    static void Postfix(MonsterAI __instance)
    {
        Link link = Link.Of(__instance);
        if (link == null || link.character == null || !link.Wild || !Bait.Calm(link.character)) return;
        __instance.m_targetCreature = null;
        __instance.m_targetStatic = null;
        if (__instance.IsAlerted()) __instance.SetAlerted(false);
    }
}

/// <summary>A creature that is hit is disturbed and frightened; a hit by a player is noted for its herd.</summary>
[HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
static class BaitDisturbed
{
    static void Postfix(Character __instance, HitData hit)
    {
        // Players are never disturbed or frightened here.
        if (__instance.IsPlayer()) return;
        Bait.Disturbed(__instance);
        Taming.Frighten(__instance, 30f);
        // The link may be null when the creature has no Link component.
        try { if (hit?.GetAttacker() is Player p) Herds.Taken(__instance.GetComponent<Link>(), p); }
        catch { }
    }
}

/// <summary>Every item drop is checked for bait as it wakes.</summary>
[HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.Awake))]
static class BaitMarked
{
    static void Postfix(ItemDrop __instance)
    {
        try { Bait.Marked(__instance); }
        catch { }
    }
}

/// <summary>The taming clock is stepped and clamped by the mod's own rules.</summary>
[HarmonyPatch(typeof(Tameable), "DecreaseRemainingTime")]
static class TamingStep
{
    /// <summary>
    /// The step may rewrite time before the game subtracts it. On error the game's own step stands.
    /// </summary>
    static void Prefix(Tameable __instance, ref float time)
    {
        try { Taming.Step(__instance, ref time); }
        catch { }
    }

    /// <summary>
    /// Clamping runs after the game's decrease.
    /// </summary>
    static void Postfix(Tameable __instance)
    {
        try { Taming.Clamp(__instance); }
        catch { }
    }
}

/// <summary>A newly tamed creature is raised into its herd, and husbandry around it gains.</summary>
[HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.MakeTame))]
static class TamedYoung
{
    static void Postfix(MonsterAI __instance)
    {
        try
        {
            Herds.Raised(Link.Of(__instance));
            Husbandry.Gain(__instance.transform.position, 15f);
        }
        catch { }
    }
}

/// <summary>A growing creature keeps what it was led on.</summary>
[HarmonyPatch(typeof(Growup), "GrowUpdate")]
static class GrowKeepsLeash
{
    /// <summary>
    /// The return value decides whether the game's GrowUpdate runs. On error it does.
    /// </summary>
    static bool Prefix(Growup __instance)
    {
        try { return Herds.Grow(__instance); }
        catch (System.Exception e) { Plugin.Warn("grow: " + e.Message); return true; }
    }
}

[HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.Spawn))]
static class HerdSpawn
{
    static void Postfix(SpawnSystem.SpawnData critter, Vector3 spawnPoint, bool eventSpawner)
    {
        try { Herds.Spawned(critter, spawnPoint, eventSpawner); }
        catch (System.Exception e) { Plugin.Debug("herd: " + e.Message); }
    }
}

/// <summary>A young wild animal follows its herd; a frightened, trapped one panics; a hungry one walks to food.</summary>
[HarmonyPatch]
static class WildWalk
{
    static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(MonsterAI), nameof(MonsterAI.UpdateAI));
        yield return AccessTools.Method(typeof(AnimalAI), nameof(AnimalAI.UpdateAI));
    }

    static void Postfix(BaseAI __instance, float dt, bool __result)
    {
        if (!__result) return;
        Link link = Link.Of(__instance);
        if (link == null || link.character == null || link.character.IsTamed()) return;
        // Walking to food is tried first, and only for creatures without monster AI.
        if (link.monster == null && link.foodTarget != null) { Taming.WalkToFood(__instance, link, dt); return; }
        if (link.Leashed) return;                    // the leash walks it
        if (link.trapped) { Taming.Panic(__instance, link, dt); return; }   // frightened and shut in
        if (link.Young && Plugin.On(Plugin.HerdsOn)) Herds.Follow(__instance, link, dt);
    }
}

/// <summary>Tutorial texts are collected as they wake.</summary>
[HarmonyPatch(typeof(Tutorial), nameof(Tutorial.Awake))]
static class RavenTexts
{
    static void Postfix(Tutorial __instance)
    {
        try { Tutorials.Add(__instance); }
        catch { }
    }
}


/// <summary>A player holding bait does not attack with it.</summary>
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
static class BaitNoAttack
{
    static bool Prefix(Humanoid __instance, ref bool __result)
    {
        if (!Bait.BlocksAttack(__instance)) return true;
        // The attack is reported as not started.
        __result = false;
        return false;
    }
}

/// <summary>Riding is steered by the mod's own rules where they apply.</summary>
[HarmonyPatch(typeof(Sadle), "UpdateRiding")]
static class RideSteer
{
    static bool Prefix(Sadle __instance, float dt, ref bool __result)
    {
        // The return value decides whether the game's UpdateRiding runs. On error it does.
        try { return Riding.Steer(__instance, dt, ref __result); }
        catch { return true; }
    }
}

/// <summary>Creatures with the animal AI are ridden through it too.</summary>
[HarmonyPatch(typeof(AnimalAI), nameof(AnimalAI.UpdateAI))]
static class RideAnimal
{
    static void Postfix(AnimalAI __instance, float dt, bool __result)
    {
        if (!__result) return;
        Tameable tame = Link.Of(__instance)?.tame;
        // Calling UpdateRiding here goes through the patched method, so RideSteer's prefix applies
        // to animal-AI mounts as well.
        if (tame != null && tame.m_saddle != null && tame.m_saddle.HaveValidUser()) tame.m_saddle.UpdateRiding(dt);
    }
}

/// <summary>The newborn is found during Procreate and given its traits.</summary>
[HarmonyPatch(typeof(Procreation), nameof(Procreation.Procreate))]
static class Breeding
{
    /// <summary>
    /// Procreate is bracketed: setting breeding and clearing born lets the Newborn postfix catch
    /// the creature that wakes inside this call. Both must be set before the game's Procreate runs.
    /// </summary>
    static void Prefix(Procreation __instance)
    {
        Traits.breeding = __instance;
        Traits.born = null;
    }

    static void Postfix(Procreation __instance)
    {
        // Breeding is cleared before Born runs, so any Awake that follows is no longer taken for
        // the newborn.
        Traits.breeding = null;
        try { Traits.Born(__instance); }
        catch (System.Exception e) { Plugin.Warn("traits: " + e.Message); }
    }
}

/// <summary>The newborn's own Awake runs inside Procreate, and that is where it is seen.</summary>
[HarmonyPatch(typeof(Character), nameof(Character.Awake))]
static class Newborn
{
    static void Postfix(Character __instance)
    {
        // Only the first non-player Character to wake while breeding is set is kept. Later wakes
        // in the same Procreate leave it unchanged.
        if (Traits.breeding != null && Traits.born == null && !__instance.IsPlayer()) Traits.born = __instance;
    }
}

/// <summary>A strong parent passes the strength on.</summary>
[HarmonyPatch(typeof(Character), nameof(Character.SetupMaxHealth))]
static class TraitHealth
{
    static void Postfix(Character __instance)
    {
        float healthPower = Traits.Power(__instance);
        ZNetView view = __instance.GetComponent<ZNetView>();
        // A power of 1 changes nothing, and only the owner writes max health. Example: base 100,
        // level 2, power 1.2 gives 240.
        if (Mathf.Approximately(healthPower, 1f) || view == null || !view.IsValid() || !view.IsOwner()) return;
        __instance.SetMaxHealth(__instance.GetMaxHealthBase() * __instance.GetLevel() * healthPower);
    }
}

[HarmonyPatch(typeof(Attack), nameof(Attack.GetLevelDamageFactor))]
static class TraitDamage
{
    static void Postfix(Attack __instance, ref float __result)
    {
        __result *= Traits.Damage(__instance.m_character);
    }
}

/// <summary>Building or removing a pen piece re-measures the pen around it.</summary>
[HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Awake))]
static class PenPieceAdded
{
    static void Postfix(WearNTear __instance)
    {
        // Every WearNTear wake counts, so loading pieces triggers re-measuring too.
        try { Pens.Changed(__instance.transform.position); }
        catch { }
    }
}

[HarmonyPatch(typeof(WearNTear), nameof(WearNTear.OnDestroy))]
static class PenPieceGone
{
    static void Postfix(WearNTear __instance)
    {
        try { Pens.Changed(__instance.transform.position); }
        catch { }
    }
}

/// <summary>An item the creature did not take is handed to the riding rules.</summary>
[HarmonyPatch(typeof(Tameable), nameof(Tameable.UseItem))]
static class SaddleRefused
{
    static void Postfix(Tameable __instance, Humanoid user, ItemDrop.ItemData item, bool __result)
    {
        if (__result) return;
        try { Riding.Refused(__instance, user, item); }
        catch { }
    }
}

/// <summary>A waking saddle is checked by the riding rules.</summary>
[HarmonyPatch(typeof(Sadle), nameof(Sadle.Awake))]
static class SaddleWake
{
    /// <summary>
    /// On error the game's Awake runs, as every other patch here falls back to the game.
    /// </summary>
    static bool Prefix(Sadle __instance) { try { return Riding.Wake(__instance); } catch (System.Exception e) { Plugin.Warn("saddle: " + e); return true; } }
}

/// <summary>A calm wild animal behaves: no target, no alert.</summary>
[HarmonyPatch(typeof(AnimalAI), nameof(AnimalAI.UpdateAI))]
static class CalmAnimal
{
    static void Prefix(AnimalAI __instance)
    {
        Link link = Link.Of(__instance);
        if (link == null || link.character == null || link.character.IsTamed() || !Bait.Calm(link.character)) return;
        __instance.m_target = null;
        // The target timer is kept at 1 or more, so no new target is picked in this update.
        __instance.m_updateTargetTimer = Mathf.Max(__instance.m_updateTargetTimer, 1f);
        if (__instance.IsAlerted()) __instance.SetAlerted(false);
    }
}




/// <summary>Food used on a creature the game did not take is fed from the hand.</summary>
[HarmonyPatch(typeof(Tameable), nameof(Tameable.UseItem))]
static class HandFeed
{
    static void Postfix(Tameable __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
    {
        if (__result) return;
        // This only claims items that neither the game nor the earlier prefix took.
        try { if (Feeding.Use(__instance, user, item)) __result = true; }
        catch (System.Exception e) { Plugin.Warn("hand feed: " + e.Message); }
    }
}

/// <summary>Loot follows the creature's traits.</summary>
[HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
static class LootBySize
{
    static void Postfix(CharacterDrop __instance, Bag __result)
    {
        // The drop list is changed in place.
        try { Traits.Loot(__instance, __result); }
        catch (System.Exception e) { Plugin.Warn("loot: " + e.Message); }
    }
}

/// <summary>Anything eaten, from the world or from your hand, counts as a meal for one who has gone hungry; what it was eating decides how well.</summary>
[HarmonyPatch(typeof(Tameable), nameof(Tameable.OnConsumedItem))]
static class MealEaten
{
    static void Postfix(Tameable __instance, ItemDrop item)
    {
        Link self = __instance.GetComponent<Link>();
        // self may be null here. The hunger cut counts for every meal, not only hand feeding.
        Traits.Ate(self, Plugin.HandFeedHungerCut.Value);
        if (item != null) Traits.Meal(self, item.m_itemData);
    }
}

/// <summary>An upgrade requirement of a leash item is paid only at its own level.</summary>
[HarmonyPatch(typeof(Piece.Requirement), nameof(Piece.Requirement.GetAmount))]
static class UpgradeHides
{
    static void Postfix(Piece.Requirement __instance, int qualityLevel, ref int __result)
    {
        if (!Item.UpgradeLevel(__instance, out int level)) return;
        // A requirement tied to an upgrade level is charged only at that quality and is 0 at every
        // other. Example: with level 3 and 4 per level, quality 3 costs 4 and quality 2 costs 0.
        __result = qualityLevel == level ? __instance.m_amountPerLevel : 0;
    }
}

/// <summary>OnDeath destroys the GameObject at its end, so the bond is copied away first: the carcass has to know what it was.</summary>
[HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
static class BodyOfDying
{
    static void Prefix(Character __instance)
    {
        if (!__instance.IsPlayer()) Herds.Dying(__instance);
    }

    /// <summary>
    /// A Harmony finalizer runs whether or not OnDeath throws, so Died always follows. It also runs
    /// for players, for whom Dying was skipped.
    /// </summary>
    static void Finalizer() => Herds.Died();
}

/// <summary>The carcass is laid out at the size of the animal it was.</summary>
[HarmonyPatch(typeof(Ragdoll), nameof(Ragdoll.Setup))]
static class BodySize
{
    static void Postfix(Ragdoll __instance)
    {
        try { Herds.BodyMade(__instance); }
        catch (System.Exception e) { Plugin.Warn("body size: " + e.Message); }
    }
}

[HarmonyPatch(typeof(Ragdoll), nameof(Ragdoll.Start))]
static class BodySizeSeen
{
    static void Postfix(Ragdoll __instance)
    {
        try { Herds.BodySeen(__instance); }
        catch (System.Exception e) { Plugin.Warn("body size: " + e.Message); }
    }
}
