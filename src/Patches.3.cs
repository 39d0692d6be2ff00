/*
 * Hooks game methods with Harmony and hands most of the work to the mod's Bait, Taming, Herds,
 * Riding, Traits, Pens and Husbandry helpers, then defines Husbandry itself, a custom skill with
 * its own id, localized name, console cheats, range-gated level and hover text. Prefixes that
 * return false replace the original method; postfixes only adjust results or react after it.
 * Breeding and Newborn share the static Traits.breeding and Traits.born fields, so they only work
 * as a pair around one Procreate call. Most hooks catch their own exceptions so that a failing
 * helper leaves the game's own behaviour running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Leash
{
  // ═══ esc закрывает окошко ═══
  [HarmonyPatch(typeof(Menu), "Update")]
  internal static class WindowEscape
  {
    /// <summary>
    /// Returning false skips Menu.Update for this frame, so Escape only closes the mod window and
    /// never also opens the game menu; with the window shut the original runs as usual.
    /// </summary>
    private static bool Prefix()
    {
      if (Window.Open && ZInput.GetKeyDown(KeyCode.Escape, false)) { Window.Open = false; return false; }
      return true;
    }
  }

  // ═══ приманка: звери едят типы со своих CharacterDrop ═══
  [HarmonyPatch(typeof(MonsterAI), "CanConsume")]
  internal static class BaitEatable
  {
    /// <summary>
    /// This can only widen what a creature may eat: a true result from the game is never turned
    /// back to false.
    /// </summary>
    private static void Postfix(MonsterAI __instance, ItemDrop.ItemData item, ref bool __result)
    {
      if (!__result && Bait.Eats(__instance, item)) __result = true;
    }
  }

  // ═══ …и замечают кусок этого типа, где бы он ни был ═══
  [HarmonyPatch(typeof(MonsterAI), "FindClosestConsumableItem")]
  internal static class BaitNoticed
  {
    /// <summary>
    /// Bait.Farther is asked only when the game found nothing, and an exception leaves the result
    /// null.
    /// </summary>
    private static void Postfix(MonsterAI __instance, ref ItemDrop __result)
    {
      if (__result != null) return;
      try { __result = Bait.Farther(__instance); }
      catch (Exception e) { Plugin.Debug("bait: " + e.Message); }
    }
  }

  [HarmonyPatch(typeof(Tameable), "OnConsumedItem")]
  internal static class BaitEaten
  {
    /// <summary>
    /// Runs after a creature being tamed consumes an item; any failure in Bait.Ate is swallowed so
    /// eating still completes.
    /// </summary>
    private static void Postfix(Tameable __instance, ItemDrop item)
    { try { Bait.Ate(__instance, item); } catch { } }
  }

  // по-русски: пока присматриваем за этим зверем, он не «видит любимого врага» —
  // больше нет ни отхода, ни плевков, и он, наконец, досыпает
  [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
  internal static class BaitCalm
  {
    /// <summary>
    /// Higher priority makes this postfix run before normal-priority postfixes on UpdateTarget, so
    /// they already see the cleared target.
    /// </summary>
    [HarmonyPriority(Priority.HigherThanNormal)]
    private static void Postfix(MonsterAI __instance)
    {
      Link link = Link.Of(__instance);
      // Only wild creatures that Bait.Calm reports as calm lose the target the game just picked,
      // together with their alerted state.
      if (link == null || link.character == null || !link.Wild || !Bait.Calm(link.character)) return;
      __instance.m_targetCreature = null;
      __instance.m_targetStatic = null;
      if (__instance.IsAlerted()) __instance.SetAlerted(false);
    }
  }

  // по-русски: зверя задели — он перестает есть (ест, пока чувствует себя в безопасности)
  [HarmonyPatch(typeof(Character), "ApplyDamage")]
  internal static class BaitDisturbed
  {
    /// <summary>
    /// Any hit on a non-player creature disturbs its bait and frightens it; the herd is told only
    /// when the attacker is a Player, and a null hit simply fails the type check.
    /// </summary>
    private static void Postfix(Character __instance, HitData hit)
    {
      if (__instance.IsPlayer()) return;
      Bait.Disturbed(__instance);
      Taming.Frighten(__instance, 30f);
      try { if (hit?.GetAttacker() is Player by) Herds.Taken(__instance.GetComponent<Link>(), by); }
      catch { }
    }
  }

  [HarmonyPatch(typeof(ItemDrop), "Awake")]
  internal static class BaitMarked
  {
    /// <summary>
    /// Every dropped item passes through Bait.Marked when it wakes.
    /// </summary>
    private static void Postfix(ItemDrop __instance) { try { Bait.Marked(__instance); } catch { } }
  }

  [HarmonyPatch(typeof(Tameable), "DecreaseRemainingTime")]
  internal static class TamingStep
  {
    /// <summary>
    /// The prefix may rewrite the time step before the original uses it, and the postfix clamps the
    /// result after, giving the order Step, original, Clamp.
    /// </summary>
    private static void Prefix(Tameable __instance, ref float time)
    { try { Taming.Step(__instance, ref time); } catch { } }

    private static void Postfix(Tameable __instance)
    { try { Taming.Clamp(__instance); } catch { } }
  }

  // ═══ семейства: новорождённый у взрослого — тот же ручной и ни с кем не дерется ═══
  [HarmonyPatch(typeof(MonsterAI), "MakeTame")]
  internal static class TamedYoung
  {
    /// <summary>
    /// Herds.Raised and the 15-point skill gain share one try, so a throw in Raised also skips the
    /// gain; Gain applies its own range and toggle checks.
    /// </summary>
    private static void Postfix(MonsterAI __instance)
    {
      try { Herds.Raised(Link.Of(__instance)); Husbandry.Gain(((Component)__instance).transform.position, 15f); }
      catch { }
    }
  }

  [HarmonyPatch(typeof(Growup), "GrowUpdate")]
  internal static class GrowKeepsLeash
  {
    /// <summary>
    /// The bool from Herds.Grow decides whether the game's growth step runs; on an error it returns
    /// true so growth still proceeds.
    /// </summary>
    private static bool Prefix(Growup __instance)
    {
      try { return Herds.Grow(__instance); }
      catch (Exception e) { Plugin.Warn("grow: " + e.Message); return true; }
    }
  }

  [HarmonyPatch(typeof(SpawnSystem), "Spawn")]
  internal static class HerdSpawn
  {
    /// <summary>
    /// The parameter names match the original method's, which is how Harmony fills them in.
    /// </summary>
    private static void Postfix(SpawnSystem.SpawnData critter, Vector3 spawnPoint, bool eventSpawner)
    {
      try { Herds.Spawned(critter, spawnPoint, eventSpawner); }
      catch (Exception e) { Plugin.Debug("herd: " + e.Message); }
    }
  }

  // ═══ свои семья и приманка идут за взрослым ═══
  [HarmonyPatch]
  internal static class WildWalk
  {
    /// <summary>
    /// One postfix is attached to both UpdateAI methods; AnimalAI.UpdateAI is also hooked by
    /// RideAnimal and CalmAnimal.
    /// </summary>
    private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
      yield return AccessTools.Method(typeof(MonsterAI), "UpdateAI");
      yield return AccessTools.Method(typeof(AnimalAI), "UpdateAI");
    }

    /// <summary>
    /// Each branch returns, so at most one handler runs per tick: non-monster creatures walking to
    /// food first, leashed ones left alone, trapped ones panic, and only young ones follow their
    /// herd when herds are switched on.
    /// </summary>
    private static void Postfix(BaseAI __instance, float dt, bool __result)
    {
      if (!__result) return;
      Link link = Link.Of(__instance);
      if (link == null || link.character == null || link.character.IsTamed()) return;
      if (link.monster == null && link.foodTarget != null) { Taming.WalkToFood(__instance, link, dt); return; }
      if (link.Leashed) return;
      if (link.trapped) { Taming.Panic(__instance, link, dt); return; }
      if (link.Young && Plugin.On(Plugin.HerdsOn)) Herds.Follow(__instance, link, dt);
    }
  }

  [HarmonyPatch(typeof(Tutorial), "Awake")]
  internal static class RavenTexts
  {
    /// <summary>
    /// Each Tutorial that wakes gets the mod's texts added.
    /// </summary>
    private static void Postfix(Tutorial __instance)
    { try { Tutorials.Add(__instance); } catch { } }
  }

  [HarmonyPatch(typeof(Humanoid), "StartAttack")]
  internal static class BaitNoAttack
  {
    /// <summary>
    /// When bait blocks the attack, the original is skipped and reports false, so callers treat the
    /// attack as not started.
    /// </summary>
    private static bool Prefix(Humanoid __instance, ref bool __result)
    {
      if (!Bait.BlocksAttack(__instance)) return true;
      __result = false;
      return false;
    }
  }

  // ═══ ride: управление зверем ═══
  [HarmonyPatch(typeof(Sadle), "UpdateRiding")]
  internal static class RideSteer
  {
    /// <summary>
    /// Riding.Steer returns whether the game's steering runs and may set the result; if it throws,
    /// the game's own steering takes over.
    /// </summary>
    private static bool Prefix(Sadle __instance, float dt, ref bool __result)
    {
      try { return Riding.Steer(__instance, dt, ref __result); }
      catch { return true; } // сбой → ванильное управление, седло не окирпичивается
    }
  }

  [HarmonyPatch(typeof(AnimalAI), "UpdateAI")]
  internal static class RideAnimal
  {
    /// <summary>
    /// For AnimalAI creatures with an occupied saddle, riding is updated from here after a
    /// successful AI tick, and that call passes through the RideSteer prefix.
    /// </summary>
    private static void Postfix(AnimalAI __instance, float dt, bool __result)
    {
      if (!__result) return;
      Tameable tame = Link.Of(__instance)?.tame;
      if (tame != null && tame.m_saddle != null && tame.m_saddle.HaveValidUser())
        tame.m_saddle.UpdateRiding(dt);
    }
  }

  [HarmonyPatch(typeof(Procreation), "Procreate")]
  internal static class Breeding
  {
    /// <summary>
    /// Clearing born makes sure a newborn from an earlier breeding is never reused.
    /// </summary>
    private static void Prefix(Procreation __instance)
    {
      Traits.breeding = __instance;
      Traits.born = null;
    }

    /// <summary>
    /// Breeding is cleared before Born runs, so characters created from now on are not taken for
    /// the newborn; born stays null if Procreate spawned nothing.
    /// </summary>
    private static void Postfix(Procreation __instance)
    {
      Traits.breeding = null;
      try { Traits.Born(__instance); }
      catch (Exception e) { Plugin.Warn("traits: " + e.Message); }
    }
  }

  [HarmonyPatch(typeof(Character), "Awake")]
  internal static class Newborn
  {
    /// <summary>
    /// Only the first non-player character to wake while a Procreate call is running is recorded,
    /// which makes it the offspring that call spawned.
    /// </summary>
    private static void Postfix(Character __instance)
    {
      if (Traits.breeding != null && Traits.born == null && !__instance.IsPlayer())
        Traits.born = __instance;
    }
  }

  [HarmonyPatch(typeof(Character), "SetupMaxHealth")]
  internal static class TraitHealth
  {
    /// <summary>
    /// A power of about 1 changes nothing, and only the owner of a valid network view writes the
    /// value; for example base 100, level 2 and power 1.2 give 240.
    /// </summary>
    private static void Postfix(Character __instance)
    {
      float power = Traits.Power(__instance);
      ZNetView zn = __instance.GetComponent<ZNetView>();
      if (Mathf.Approximately(power, 1f) || zn == null || !zn.IsValid() || !zn.IsOwner()) return;
      __instance.SetMaxHealth(__instance.GetMaxHealthBase() * __instance.GetLevel() * power);
    }
  }

  [HarmonyPatch(typeof(Attack), "GetLevelDamageFactor")]
  internal static class TraitDamage
  {
    /// <summary>
    /// The level damage factor is scaled by the same power, so a factor of 1.5 with power 1.2
    /// becomes 1.8.
    /// </summary>
    private static void Postfix(Attack __instance, ref float __result)
    { __result *= Traits.Power(__instance.m_character); }
  }

  [HarmonyPatch(typeof(WearNTear), "Awake")]
  internal static class PenPieceAdded
  {
    /// <summary>
    /// Building any piece tells Pens that the area around its position changed.
    /// </summary>
    private static void Postfix(WearNTear __instance)
    { try { Pens.Changed(__instance.transform.position); } catch { } }
  }

  [HarmonyPatch(typeof(WearNTear), "OnDestroy")]
  internal static class PenPieceGone
  {
    /// <summary>
    /// Removing a piece triggers the same Pens update as building one.
    /// </summary>
    private static void Postfix(WearNTear __instance)
    { try { Pens.Changed(__instance.transform.position); } catch { } }
  }

  [HarmonyPatch(typeof(Tameable), "UseItem")]
  internal static class SaddleRefused
  {
    /// <summary>
    /// Riding.Refused is only asked when the game did not accept the item.
    /// </summary>
    private static void Postfix(Tameable __instance, Humanoid user, ItemDrop.ItemData item, bool __result)
    {
      if (__result) return;
      try { Riding.Refused(__instance, user, item); }
      catch { }
    }
  }

  [HarmonyPatch(typeof(Sadle), "Awake")]
  internal static class SaddleWake
  {
    /// <summary>
    /// Riding.Wake decides whether the saddle's own Awake runs; the whole exception, stack trace
    /// included, is logged and the original then runs.
    /// </summary>
    private static bool Prefix(Sadle __instance)
    {
      try { return Riding.Wake(__instance); }
      catch (Exception e) { Plugin.Warn("saddle: " + e); return true; }
    }
  }

  [HarmonyPatch(typeof(AnimalAI), "UpdateAI")]
  internal static class CalmAnimal
  {
    /// <summary>
    /// Runs before the AI tick: a calm wild animal loses its target and the target timer is raised
    /// to at least 1, so 0.2 becomes 1 while 3 stays 3.
    /// </summary>
    private static void Prefix(AnimalAI __instance)
    {
      Link link = Link.Of(__instance);
      if (link == null || link.character == null || link.character.IsTamed()) return;
      if (!Bait.Calm(link.character)) return;
      __instance.m_target = null;
      __instance.m_updateTargetTimer = Mathf.Max(__instance.m_updateTargetTimer, 1f);
      if (__instance.IsAlerted()) __instance.SetAlerted(false);
    }
  }

  [HarmonyPatch(typeof(Tameable), "Awake")]
  internal static class SaddleFit
  {
    /// <summary>
    /// As a prefix, Riding.Fit acts on the Tameable before the game's own Awake sets it up.
    /// </summary>
    private static void Prefix(Tameable __instance)
    {
      try { Riding.Fit(__instance); }
      catch (Exception e) { Plugin.Warn("saddle fit: " + e.Message); }
    }
  }

  [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip",
    typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
  internal static class BaitTooltip
  {
    /// <summary>
    /// For bait items the whole tooltip becomes description, weight and, for stackable items only,
    /// quantity; a negative stackOverride means the item's own stack, so -1 with a stack of 5 and a
    /// max of 50 shows 5/50.
    /// </summary>
    private static bool Prefix(ItemDrop.ItemData item, int stackOverride, ref string __result)
    {
      if (Bait.Of(item) == null) return true;
      StringBuilder sb = new StringBuilder(256);
      sb.Append(item.m_shared.m_description);
      sb.Append("\n");
      int stack = stackOverride >= 0 ? stackOverride : item.m_stack;
      sb.AppendFormat("\n$item_weight: <color=orange>{0:0.0}</color>", item.GetWeight(stack));
      if (item.m_shared.m_maxStackSize > 1)
        sb.AppendFormat("\n$item_quantity: <color=orange>{0}/{1}</color>", stack, item.m_shared.m_maxStackSize);
      __result = sb.ToString();
      return false;
    }
  }

  // ═══ «Животноводство» ═══
  [HarmonyPatch(typeof(Skills), "GetSkillDef")]
  internal static class HusbandryDef
  {
    /// <summary>
    /// Supplies the runtime definition only when the game has none for the Husbandry id.
    /// </summary>
    private static void Postfix(Skills.SkillType type, ref Skills.SkillDef __result)
    {
      if (__result == null && type == Husbandry.Type) __result = Husbandry.Def;
    }
  }

  [HarmonyPatch(typeof(Skills), "IsSkillValid")]
  internal static class HusbandryValid
  {
    /// <summary>
    /// The Husbandry id is always reported as a valid skill.
    /// </summary>
    private static void Postfix(Skills.SkillType type, ref bool __result)
    { if (type == Husbandry.Type) __result = true; }
  }

  [HarmonyPatch(typeof(KeyHints), "UpdateHints")]
  internal static class BaitKeyHints
  {
    /// <summary>
    /// Runs on every key-hint update.
    /// </summary>
    private static void Postfix(KeyHints __instance)
    { Bait.KeyHintsLook(__instance); }
  }

  [HarmonyPatch(typeof(Skills), "CheatRaiseSkill")]
  internal static class HusbandryCheat
  {
    /// <summary>
    /// A name matching Husbandry raises only this skill with a message and skips the original;
    /// "all" is not matched here, so the original runs and the postfix then raises Husbandry
    /// silently.
    /// </summary>
    private static bool Prefix(Skills __instance, string name, float value, bool showMessage)
    {
      if (!Husbandry.Named(name)) return true;
      Husbandry.CheatRaise(__instance, value, showMessage);
      return false;
    }

    private static void Postfix(Skills __instance, string name, float value)
    {
      if (name != null && name.ToLower() == "all")
        Husbandry.CheatRaise(__instance, value, false);
    }
  }

  [HarmonyPatch(typeof(Skills), "CheatResetSkill")]
  internal static class HusbandryReset
  {
    /// <summary>
    /// With "all", Husbandry is reset and the original resets the rest; with a Husbandry name, only
    /// it is reset and the original is skipped.
    /// </summary>
    private static bool Prefix(Skills __instance, string name)
    {
      bool all = name != null && name.ToLower() == "all";
      if (!all && !Husbandry.Named(name)) return true;
      __instance.ResetSkill(Husbandry.Type);
      if (all) return true;
      Console.instance?.Print("Skill Husbandry reset");
      return false; // по-русски: ванильный «Skill not found» иначе перекричит нашу же строку
    }
  }

  // ═══════════════════ HUSBANDRY: искусство укрощения (новый навык) ═══
  internal static class Husbandry
  {
    /// <summary>
    /// A stable string hash is reduced modulo 100000, made non-negative and offset by 1000, which
    /// keeps the id between 1000 and 100999 and the same on every run.
    /// </summary>
    internal static readonly Skills.SkillType Type =
      (Skills.SkillType)(1000 + Mathf.Abs(StringExtensionMethods.GetStableHashCode("welvotra_husbandry") % 100000));

    private static Skills.SkillDef def;

    // по-русски: самого ассета в игре нет — собираю тот же объект рантаймом (иконка своя)
    internal static Skills.SkillDef Def
    {
      // The definition is built on first use and cached in def.
      get { return def ?? (def = new Skills.SkillDef { m_skill = Type, m_icon = Art.Sprite("icon_rope"),
        m_description = "$skill_welvotra_husbandry_desc", m_increseStep = 1f }); }
    }

    /// <summary>
    /// The id is not a named enum member, so ToString gives its digits and the key reads "skill_"
    /// followed by the number.
    /// </summary>
    internal static string Word { get { return "skill_" + Type.ToString().ToLowerInvariant(); } }

    /// <summary>
    /// add is a reflected localization method called with a key and its text; ru picks Russian or
    /// English for both the name and the description.
    /// </summary>
    internal static void Words(Localization localization, System.Reflection.MethodInfo add, bool ru)
    {
      add.Invoke(localization, new object[] { Word, ru ? "Животноводство" : "Animal husbandry" });
      add.Invoke(localization, new object[] { "skill_welvotra_husbandry_desc", ru
        ? "Приручение и уход за зверями. С 25 видно, сколько осталось приручать, и часть еды зверя; с 50 — вся еда и приручение быстрее на 10 %; с 75 — на 25 %."
        : "Taming and keeping animals. From 25 you see how long taming still takes and part of what a creature eats; from 50 all it eats and taming 10 % faster; from 75, 25 % faster." });
    }

    /// <summary>
    /// Underscores and spaces are removed and the name lowercased before matching, so
    /// "Animal_Husbandry" becomes "animalhusbandry"; the numeric id and the localized display name
    /// are accepted too.
    /// </summary>
    internal static bool Named(string name)
    {
      if (string.IsNullOrEmpty(name)) return false;
      string word = name.Replace("_", "").Replace(" ", "").ToLowerInvariant();
      return word == "husbandry" || word == "animalhusbandry" || word == "welvotrahusbandry" || word == "животноводство"
        || word == Type.ToString().ToLowerInvariant()
        || (Localization.instance != null && word == Localization.instance.Localize("$" + Word).Replace(" ", "").ToLowerInvariant());
    }

    /// <summary>
    /// The level is clamped to 0..100, so 95 plus 10 gives 100; skills are rebalanced only when the
    /// skill cap is in use.
    /// </summary>
    internal static void CheatRaise(Skills skills, float value, bool message)
    {
      Skills.Skill s = skills.GetSkill(Type);
      s.m_level = Mathf.Clamp(s.m_level + value, 0f, 100f);
      if (skills.m_useSkillCap) skills.RebalanceSkills(Type);
      if (!message) return;
      ((Character)skills.m_player).Message(MessageHud.MessageType.Center,
        string.Format("Skill increased {0}: {1}", Localization.instance.Localize("$" + Word), (int)s.m_level), 0, Def.m_icon, false);
      Console.instance?.Print(string.Format("Skill Husbandry = {0}", s.m_level));
    }

    // ═══ score: искусство на месте укрощения ═══
    // по-русски: нужны живой игрок, включенный слой и свое место рядом
    internal static float Level(Vector3 at)
    {
      // The level counts as 0 when there is no local player, the layer is off, or the player is
      // more than 30 units from the spot.
      Player player = Player.m_localPlayer;
      return player == null || !Plugin.On(Plugin.HusbandryOn)
          || Vector3.Distance(player.transform.position, at) > 30f ? 0f : player.GetSkillLevel(Type);
    }

    /// <summary>
    /// Converts the level at that spot to a taming speed factor through LeashMath.
    /// </summary>
    internal static float Speed(Vector3 at) { return (float)LeashMath.HusbandrySpeed(Level(at)); }

    /// <summary>
    /// Applies the same range and toggle checks as Level and also ignores amounts that are zero or
    /// negative.
    /// </summary>
    internal static void Gain(Vector3 at, float amount)
    {
      Player player = Player.m_localPlayer;
      if (player == null || !Plugin.On(Plugin.HusbandryOn) || amount <= 0f
        || Vector3.Distance(player.transform.position, at) > 30f) return;
      player.RaiseSkill(Type, amount);
    }

    internal static string Hover(Link link)
    {
      // Below level 25, or without a Tameable, nothing extra is shown.
      float lvl = Level(link.transform.position);
      if (lvl < 25f || link.tame == null) return "";
      string text = "";
      if (link.Wild)
      {
        // The 0.01 floors prevent division by zero; for example 600 s remaining for a young
        // creature with YoungFaster 2 gives factor 0.5, and at speed 1 that is 300 s, shown as 5
        // min.
        float factor = link.Young ? 1f / Mathf.Max(Plugin.YoungFaster.Value, 0.01f)
          : Plugin.On(Plugin.HardTaming) ? Plugin.AdultSlower.Value : 1f;
        float needed = link.tame.GetRemainingTime() * factor
          / Mathf.Max(Husbandry.Speed(link.transform.position), 0.01f);
        text += "\n" + Plugin.T(string.Format("до приручения ≈ {0:0} мин", needed / 60f),
          string.Format("tamed in ≈ {0:0} min", needed / 60f))
          + (Plugin.On(Plugin.HardTaming) && !link.Young ? Plugin.T(" (пока спокоен)", " (while calm)") : "");
      }
      var foods = Taming.FoodsOf(link);
      if (foods != null && foods.Count > 0)
      {
        // Take runs before Where, so null entries still count toward the number of foods named; ",
        // …" marks a shortened list.
        int named = LeashMath.HusbandryFoods(lvl, foods.Count);
        var names = foods.Take(named).Where(f => f != null).Select(f => Localization.instance.Localize(f.m_itemData.m_shared.m_name));
        text += "\n" + Plugin.T("ест: ", "eats: ") + string.Join(", ", names) + (named < foods.Count ? ", …" : "");
      }
      return text;
    }
  }
}
