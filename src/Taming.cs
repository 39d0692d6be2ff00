/*
 * Harmony patches and two helper classes that add creature leashing and taming to the game. The
 * patches take over taming for creatures without a monster AI, fit saddles as tameables wake,
 * write tooltips for leash and bait items, add the Husbandry skill, and route console skill
 * commands to it. Husbandry gives the skill its numbers: a nearby local player's level, the taming
 * speed, the timers and the food list. Item builds the four leash items by cloning existing
 * prefabs and adds them, their recipes and their words to ObjectDB, ZNetScene and Localization. It
 * also ties an inventory leash to one creature through a tag in the item's custom data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Leash
{
    [HarmonyPatch(typeof(Tameable), nameof(Tameable.Tame))]
    internal static class TameAnimal
    {
        static bool Prefix(Tameable __instance)
        {
            // A tameable that has a monster AI goes through the game's own Tame; only creatures
            // without one take the Link path below.
            if (__instance.m_monsterAI != null) return true;

            Link link = __instance.GetComponent<Link>();
            // A missing Link part, or a peer that does not own the network view, falls back to the
            // original method instead of changing the creature.
            if (link == null || link.character == null || link.nview == null ||
                !link.nview.IsValid() || !link.nview.IsOwner()) return true;

            // Returning false skips the original, so an already tamed creature is neither tamed
            // again nor counted in the stat.
            if (link.character.IsTamed()) return false;

            // The original is skipped on this path, so the tamed-creature stat is raised here,
            // once per call that reaches this line.
            Game.instance?.IncrementPlayerStat(PlayerStatType.CreatureTamed);
            Taming.MakeTame(link);
            return false;
        }
    }


    [HarmonyPatch(typeof(Tameable), "Awake")]
    internal static class SaddleFit
    {
        static void Prefix(Tameable __instance)
        {
            // The exception is caught so that a failed fit still lets the game's Awake run after
            // this prefix.
            try { Riding.Fit(__instance); }
            catch (Exception e) { Plugin.Warn("saddle fit: " + e.Message); }
        }
    }


    // Our own prefix rather than Guide.Lines() in a plain postfix: the plain postfix opens
    // with `if (!Item.Is(item)) return;`, and bait is not one of our items, so for bait the
    // line never ran.
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    internal static class BaitTooltip
    {
        static bool Prefix(ItemDrop.ItemData item, int stackOverride, ref string __result)
        {
            // Items that are not bait keep the game's tooltip. LeashTooltip's postfix still runs
            // after this prefix skips the original, and its Item.Is check keeps the guide lines
            // from being added twice.
            if (Bait.Of(item) == null) return true;

            var text = new System.Text.StringBuilder(256);
            text.Append(item.m_shared.m_description);

            // A failure in the guide lines is only logged, so the description, weight and quantity
            // are still shown.
            try { text.Append(Guide.Lines(item)); }

            catch (Exception e) { Plugin.Warn("tooltip: " + e.Message); }

            text.Append("\n");
            // A negative override means none was given, so the item's own stack is used: an
            // override of -1 with m_stack 5 weighs and reports 5.
            int stack = stackOverride >= 0 ? stackOverride : item.m_stack;
            text.AppendFormat("\n$item_weight: <color=orange>{0:0.0}</color>", item.GetWeight(stack));
            // Items that stack to 1 get no quantity line. A stack of 3 in a 20-stack shows as
            // 3/20.
            if (item.m_shared.m_maxStackSize > 1)
                text.AppendFormat("\n$item_quantity: <color=orange>{0}/{1}</color>", stack, item.m_shared.m_maxStackSize);

            __result = text.ToString();
            return false;
        }
    }


    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    internal static class LeashTooltip
    {
        static void Postfix(ItemDrop.ItemData item, ref string __result)
        {
            if (!Item.Is(item)) return;
            try { __result += Guide.Lines(item); }
            catch (Exception e) { Plugin.Warn("tooltip: " + e.Message); }
        }
    }


    [HarmonyPatch(typeof(Skills), nameof(Skills.GetSkillDef))]
    internal static class HusbandryDef
    {
        static void Postfix(Skills.SkillType type, ref Skills.SkillDef __result)
        {
            // The lookup only fills in a definition when the game found none, and only for the
            // Husbandry type.
            if (__result == null && type == Husbandry.Type) __result = Husbandry.Def;
        }
    }

    [HarmonyPatch(typeof(Skills), nameof(Skills.IsSkillValid))]
    internal static class HusbandryValid
    {
        static void Postfix(Skills.SkillType type, ref bool __result)
        {
            // The custom type is not a known enum value, so validity is forced for it.
            if (type == Husbandry.Type) __result = true;
        }
    }

    [HarmonyPatch(typeof(KeyHints), nameof(KeyHints.UpdateHints))]
    internal static class BaitKeyHints
    {
        /// <summary>
        /// Runs after every hint update, so the bait hints are applied again each time the game
        /// rebuilds them.
        /// </summary>
        static void Postfix(KeyHints __instance) { Bait.KeyHintsLook(__instance); }
    }


    [HarmonyPatch(typeof(Skills), nameof(Skills.CheatRaiseSkill))]
    internal static class HusbandryCheat
    {
        static bool Prefix(Skills __instance, string name, float value, bool showMessage)
        {
            // Names that do not match Husbandry go to the game's command unchanged.
            if (!Husbandry.Named(name)) return true;
            Husbandry.CheatRaise(__instance, value, showMessage);
            // The original is skipped because it would not recognise the Husbandry names.
            return false;
        }

        static void Postfix(Skills __instance, string name, float value)
        {
            // For "all", Husbandry is raised as well, without its own message. For a Husbandry
            // name the prefix already skipped the original, and this postfix does nothing because
            // the name is not "all".
            if (name != null && name.ToLower() == "all") Husbandry.CheatRaise(__instance, value, false);
        }
    }


    [HarmonyPatch(typeof(Skills), nameof(Skills.CheatResetSkill))]
    internal static class HusbandryReset
    {
        static bool Prefix(Skills __instance, string name)
        {
            bool all = name != null && name.ToLower() == "all";
            if (!all && !Husbandry.Named(name)) return true;

            // Husbandry is reset both for "all" and for its own name. For "all", the original then
            // resets every other skill.
            __instance.ResetSkill(Husbandry.Type);
            if (all) return true;

            Console.instance?.Print("Skill Husbandry reset");
            return false;
        }
    }


    internal static class Husbandry
    {
        /// <summary>
        /// The stable hash gives the same type on every machine. The remainder lies in
        /// -99999..99999, so the absolute value plus 1000 gives a type between 1000 and 100999.
        /// </summary>
        internal static readonly Skills.SkillType Type = (Skills.SkillType)(1000 + Mathf.Abs("welvotra_husbandry".GetStableHashCode() % 100000));

        static Skills.SkillDef def;

        /// <summary>
        /// Built on first use and cached, so every caller gets the same definition and the icon is
        /// loaded once.
        /// </summary>
        internal static Skills.SkillDef Def
        {
            get
            {
                var d = def;
                if (d == null)
                {
                    d = new Skills.SkillDef();
                    d.m_skill = Type;
                    d.m_icon = Art.Sprite("icon_rope");
                    d.m_description = "$skill_welvotra_husbandry_desc";
                    d.m_increseStep = 1f;
                    def = d;
                }
                return def;
            }
        }

        /// <summary>
        /// The type is not a named enum member, so ToString gives its number. A type of 12345 would
        /// give "skill_12345".
        /// </summary>
        internal static string Word { get { return "skill_" + Type.ToString().ToLowerInvariant(); } }

        internal static void Words(Localization localization, System.Reflection.MethodInfo add, bool ru)
        {
            // add is Localization's AddWord, passed in from Item.Words. The name is stored under
            // Word, the same key that Named and CheatRaise localize.
            add.Invoke(localization, new object[] { Word, ru ? "Животноводство" : "Animal husbandry" });
            add.Invoke(localization, new object[] { "skill_welvotra_husbandry_desc", ru
                ? "Приручение и уход за зверями. С 25 видно часть еды зверя; с 50 — вся еда и приручение быстрее на 10 %; с 75 — на 25 %."
                : "Taming and keeping animals. From 25 you see part of what a creature eats; from 50 all it eats and taming 10 % faster; from 75, 25 % faster." });
        }

        internal static bool Named(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            // Underscores and spaces are removed and the text lowercased, so "Animal_Husbandry"
            // and "animal husbandry" both become "animalhusbandry". The type's number and the
            // localized skill name are accepted too.
            string want = name.Replace("_", "").Replace(" ", "").ToLowerInvariant();
            return want == "husbandry" || want == "animalhusbandry" || want == "welvotrahusbandry" || want == "животноводство"
                || want == Type.ToString().ToLowerInvariant()
                || (Localization.instance != null && want == Localization.instance.Localize("$" + Word).Replace(" ", "").ToLowerInvariant());
        }

        internal static void CheatRaise(Skills skills, float value, bool message)
        {
            var skill = skills.GetSkill(Type);
            // The level is clamped to 0..100: 95 plus 10 gives 100, and a negative value lowers
            // the level.
            skill.m_level = Mathf.Clamp(skill.m_level + value, 0f, 100f);
            // With the skill cap on, the other skills are rebalanced around the new level.
            if (skills.m_useSkillCap) skills.RebalanceSkills(Type);
            if (!message) return;

            skills.m_player.Message(MessageHud.MessageType.TopLeft, string.Format("Skill increased {0}: {1}", Localization.instance.Localize("$" + Word), (int)skill.m_level), 0, Def.m_icon);
            Console.instance?.Print(string.Format("Skill Husbandry = {0}", skill.m_level));
        }

        internal static float Level(Vector3 at)
        {
            Player local = Player.m_localPlayer;
            // The level counts only for the local player within 30 m of the point and with the
            // feature on. Otherwise it is 0, which turns off every level gate below.
            if (local == null || !Plugin.On(Plugin.HusbandryOn) || Vector3.Distance(local.transform.position, at) > 30f) return 0f;
            return local.GetSkillLevel(Type);
        }

        internal static float Speed(Vector3 at)
        {
            return (float)LeashMath.HusbandrySpeed(Level(at), Plugin.Husbandry50.Value, Plugin.Husbandry75.Value);
        }

        internal static void Gain(Vector3 at, float amount)
        {
            Player local = Player.m_localPlayer;
            // The same 30 m and on/off gate as Level applies. A zero or negative amount grants
            // nothing.
            if (local == null || !Plugin.On(Plugin.HusbandryOn) || amount <= 0f || Vector3.Distance(local.transform.position, at) > 30f) return;
            local.RaiseSkill(Type, amount);
        }

        internal static string Timers(Link link)
        {
            // A creature that is neither tameable nor young has no timers.
            if (link.tame == null && !link.Young) return "";
            string text = "";
            bool ru = Plugin.Russian;

            if (link.Wild && link.tame != null && Level(link.transform.position) >= 25f)
            {
                bool rules = Plugin.On(Plugin.TamingRules);
                // The factor is 1 when the taming rules are off. For a young creature it is 1 /
                // YoungFaster, floored at 0.01. For an adult under hard taming it is AdultSlower.
                float rule = !rules ? 1f : link.Young ? 1f / Mathf.Max(Plugin.YoungFaster.Value, 0.01f) : Plugin.On(Plugin.HardTaming) ? Plugin.AdultSlower.Value : 1f;
                // Worked example: 600 s left, YoungFaster 2 (factor 0.5) and speed 1.1 give 600 ×
                // 0.5 / 1.1 ≈ 273 s. The speed is floored at 0.01 so the division cannot blow up.
                float remaining = link.tame.GetRemainingTime() * rule / Mathf.Max(Speed(link.transform.position), 0.01f);
                // The "calm and fed" wording appears only when the hard-taming rule applies, that
                // is, for adults with both settings on.
                text += "\n" + Plugin.T("до приручения ", "tamed in ") + LeashMath.TimeText(remaining, ru) + (rules && Plugin.On(Plugin.HardTaming) && !link.Young ? Plugin.T(" (пока спокоен и сыт)", " (while calm and fed)") : Plugin.T(" (пока сыт)", " (while fed)"));
            }

            Growup growup = link.GetComponent<Growup>();
            if (growup != null && link.ai != null)
            {
                // Time left is the grow time minus seconds since spawn, shown as 0 once it is
                // overdue.
                double left = growup.m_growTime - link.ai.GetTimeSinceSpawned().TotalSeconds;
                text += "\n" + Plugin.T("вырастет через ", "grows up in ") + LeashMath.TimeText(Math.Max(0, left), ru);
            }
            return text;
        }

        // From 25: how many of its natural foods the creature accepts, by name.
        internal static string Hover(Link link)
        {
            float level = Level(link.transform.position);
            if (level < 25f || link.tame == null) return "";
            string text = "";
            var eats = Taming.FoodsOf(link);
            if (eats != null && eats.Count > 0)
            {
                int shown = LeashMath.HusbandryFoods(level, eats.Count);
                // Null foods are dropped after Take, so fewer names than shown can be listed.
                var names = eats.Take(shown).Where(f => f != null).Select(f => Localization.instance.Localize(f.m_itemData.m_shared.m_name));
                // The ellipsis marks that the skill level hides some of the foods.
                text += "\n" + Plugin.T("ест: ", "eats: ") + string.Join(", ", names) + (shown < eats.Count ? ", …" : "");
            }
            return text;
        }
    }


    internal static class Item
    {
        internal sealed class Spec
        {
            /// <summary>
            /// Of(Kind) indexes Specs by this enum value, so the order of Specs must match Kind's
            /// numbering.
            /// </summary>
            internal Kind kind;
            internal string prefab;
            internal string token;
            internal string baseItem;
            internal string fallback;
            internal string ru;
            internal string en;
            internal string descRu;
            internal string descEn;
            internal Color dark;
            internal Color light;
            /// <summary>
            /// The prefab built by Ensure. It is null until a base item has been found, and once
            /// set it is reused.
            /// </summary>
            internal GameObject made;
        }

        internal static readonly Spec[] Specs = new[]
        {
            new Spec { kind = Kind.Rope, prefab = "WelvotraLeash", token = "$item_welvotra_leash", baseItem = "LeatherScraps",
                ru = "Поводок из верёвки", en = "Rope leash",
                descRu = "Кожаная верёвка для прирученного зверя. Наведи на зверя и нажми клавишу поводка: он пойдёт рядом и будет драться, но не дальше верёвки. Сильного зверя не удержит.",
                descEn = "A leather rope for a tamed creature. Look at it and press the leash key: it walks beside you and fights, never farther than the rope. Too weak for a strong one.",
                dark = new Color(0.30f, 0.18f, 0.09f), light = new Color(0.66f, 0.45f, 0.25f) },

            new Spec { kind = Kind.Strap, prefab = "WelvotraLeashStrap", token = "$item_welvotra_leash_strap", baseItem = "TrollHide", fallback = "LeatherScraps",
                ru = "Поводок из ремня", en = "Strap leash",
                descRu = "Толстый ремень из шкуры тролля: длиннее и крепче верёвки, держит кабана, волка и локса.",
                descEn = "A thick troll-hide strap: longer and stronger than the rope, holds boars, wolves and lox.",
                dark = new Color(0.16f, 0.20f, 0.26f), light = new Color(0.42f, 0.50f, 0.60f) },

            new Spec { kind = Kind.Chain, prefab = "WelvotraLeashChain", token = "$item_welvotra_leash_chain", baseItem = "Chain", fallback = "Iron",
                ru = "Поводок из цепи", en = "Chain leash",
                descRu = "Железная цепь для опасных существ: троллей и всех, кого не удержать ремнём.",
                descEn = "An iron chain for dangerous creatures: trolls and anything a strap cannot hold.",
                dark = new Color(0.22f, 0.23f, 0.25f), light = new Color(0.70f, 0.72f, 0.76f) },

            new Spec { kind = Kind.Lasso, prefab = "WelvotraLasso", token = "$item_welvotra_lasso", baseItem = "LeatherScraps",
                ru = "Лассо", en = "Lasso",
                descRu = "Петля для дикого зверя. Прицелься и нажми клавишу поводка: пойманный рвётся, и верёвка может лопнуть. Доведи его домой и приручи.",
                descEn = "A noose for a wild creature. Aim and press the leash key: the catch struggles and the rope may snap. Lead it home and tame it.",
                dark = new Color(0.36f, 0.26f, 0.12f), light = new Color(0.78f, 0.62f, 0.36f) },
        };


        internal static Spec Of(Kind kind) { return Specs[(int)kind]; }

        internal static Spec Of(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null) return null;
            // Items are recognised by their shared name token, so a null item or null shared data
            // gives null.
            return Specs.FirstOrDefault(s => s.token == item.m_shared.m_name);
        }

        internal static bool Is(ItemDrop.ItemData item) { return Of(item) != null; }

        /// <summary>
        /// Null until Ensure has built the rope.
        /// </summary>
        internal static GameObject Prefab { get { return Specs[(int)Kind.Rope].made; } }


        /// <summary>
        /// Custom-data key whose value is the leashed creature's id in the "UserID:ID" form made by
        /// Id.
        /// </summary>
        internal const string TagKey = "welvotra_leash_on";

        /// <summary>
        /// An inactive, scene-surviving parent for the cloned prefabs. The clones sit inactive
        /// under it and are not destroyed on scene loads.
        /// </summary>
        static GameObject holder;


        static GameObject Ensure(Spec spec, Func<string, GameObject> find)
        {
            // Each spec is built once. Later Register calls reuse the cached prefab.
            if (spec.made != null) return spec.made;
            // The fallback item is tried only when the base item is missing.
            var source = find(spec.baseItem) ?? (spec.fallback != null ? find(spec.fallback) : null);
            if (source == null || source.GetComponent<ItemDrop>() == null) return null;

            if (holder == null)
            {
                holder = new GameObject("WelvotraLeashPrefabs");
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder);
            }

            var made = UnityEngine.Object.Instantiate(source, holder.transform);
            made.name = spec.prefab;
            var drop = made.GetComponent<ItemDrop>();
            // MemberwiseClone is protected, hence the reflection call. The copy keeps the base
            // item's shared data untouched. It is shallow, which is why the icon array is replaced
            // below rather than edited.
            var clone = (ItemDrop.ItemData.SharedData)HarmonyLib.AccessTools.Method(typeof(object), "MemberwiseClone").Invoke(drop.m_itemData.m_shared, null);
            drop.m_itemData.m_shared = clone;
            // Drops of this item spawn the new prefab, not the base it was cloned from.
            drop.m_itemData.m_dropPrefab = made;
            clone.m_name = spec.token;
            clone.m_description = spec.token + "_desc";
            clone.m_itemType = ItemDrop.ItemData.ItemType.Material;
            clone.m_maxStackSize = 1;
            // Only the lasso can be upgraded, up to quality 4. The leashes stay at 1.
            clone.m_maxQuality = spec.kind == Kind.Lasso ? 4 : 1;
            clone.m_weight = spec.kind == Kind.Chain ? 3f : 0.5f;
            clone.m_teleportable = true;
            clone.m_value = 0;

            clone.m_useDurability = true;
            clone.m_canBeReparied = true;
            clone.m_maxDurability = Plugin.Durability(spec.kind);
            // With a durability of 100, the lasso gains 50 per quality level. The other kinds gain
            // none.
            clone.m_durabilityPerLevel = spec.kind == Kind.Lasso ? Plugin.Durability(spec.kind) / 2 : 0;
            clone.m_durabilityDrain = 0f;
            // An Art sprite is used when there is one. Otherwise an icon is drawn from the spec's
            // colours.
            clone.m_icons = new[] { Art.Sprite(Art.IconOf(spec.kind)) ?? Icon(spec) };
            // A freshly made item starts at full durability.
            drop.m_itemData.m_durability = clone.m_maxDurability;
            spec.made = made;

            Plugin.Log(spec.prefab + " made from " + source.name);
            return made;
        }

        internal static void Register(ObjectDB db)
        {
            try
            {
                if (db == null || db.m_items == null || db.m_items.Count == 0) return;   // not init yet - GetItemPrefab would log an error

                bool added = false;
                foreach (var spec in Specs)
                {
                    if (Ensure(spec, n => db.GetItemPrefab(n)) == null)
                    {
                        Plugin.Warn("no " + spec.baseItem + ": " + spec.prefab + " not added");
                        continue;
                    }
                    // Before adding, the list is checked, so repeated calls do not add the prefab
                    // twice.
                    if (!db.m_items.Contains(spec.made))
                    {
                        db.m_items.Add(spec.made);
                        added = true;
                    }
                }
                // The registers are rebuilt only when the item list changed.
                if (added) db.UpdateRegisters();

                // Recipes are rebuilt on every call. AddRecipe removes the old one by name first,
                // so they are not duplicated.
                foreach (var spec in Specs) if (spec.made != null) AddRecipe(db, spec);
                Feeder.AddToHammer(db);
                Bait.Register(db);
                Riding.Register(db);
            }
            catch (Exception e) { Plugin.Warn("ObjectDB: " + e); }
        }

        internal static void Register(ZNetScene scene)
        {
            try
            {
                if (scene == null) return;

                foreach (var spec in Specs)
                {
                    if (Ensure(spec, n => scene.GetPrefab(n)) == null) continue;
                    // ZNetScene looks prefabs up by the stable hash of their name. Both the list
                    // and the dictionary are filled so they stay consistent, and an existing hash
                    // makes a repeat call do nothing.
                    int hash = spec.made.name.GetStableHashCode();
                    if (!scene.m_namedPrefabs.ContainsKey(hash))
                    {
                        scene.m_prefabs.Add(spec.made);
                        scene.m_namedPrefabs.Add(hash, spec.made);
                    }
                }
                Feeder.Register(scene);
                Bait.Register(scene);
                Riding.Register(scene);
            }
            catch (Exception e) { Plugin.Warn("ZNetScene: " + e); }
        }


        static void AddRecipe(ObjectDB db, Spec spec)
        {
            string assetName = "Recipe_" + spec.prefab;
            // Any earlier recipe with this name is dropped, so registering again replaces it with
            // current settings.
            db.m_recipes.RemoveAll(r => r != null && r.name == assetName);

            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = assetName;
            recipe.m_item = spec.made.GetComponent<ItemDrop>();
            recipe.m_amount = 1;
            recipe.m_enabled = true;
            recipe.m_resources = Requirements(db, Plugin.RecipeOf(spec.kind).Value, spec.prefab);
            if (spec.kind == Kind.Lasso) recipe.m_resources = WithUpgrades(db, recipe.m_resources, Plugin.LassoUpgrade.Value);
            recipe.m_craftingStation = Station(db, Plugin.StationOf(spec.kind).Value);
            // The lasso's upgrades and repairs are done at the same station as its crafting.
            recipe.m_repairStation = recipe.m_craftingStation;
            // A station level below 1 from the settings is raised to 1.
            recipe.m_minStationLevel = Math.Max(1, Plugin.LevelOf(spec.kind).Value);
            db.m_recipes.Add(recipe);
        }


        /// <summary>
        /// Maps each upgrade requirement made by WithUpgrades to the lasso quality level it belongs
        /// to. It is cleared on each rebuild.
        /// </summary>
        static readonly Dictionary<Piece.Requirement, int> upgradeLevel = new Dictionary<Piece.Requirement, int>();

        internal static bool UpgradeLevel(Piece.Requirement r, out int level)
        {
            return upgradeLevel.TryGetValue(r, out level);
        }

        static Piece.Requirement[] WithUpgrades(ObjectDB db, Piece.Requirement[] made, string text)
        {
            upgradeLevel.Clear();
            var all = made.ToList();
            // Each '|' step is the cost of one quality level, i + 2. Steps past the third are
            // ignored. A blank step is skipped but still uses its level: "|X" puts X at level 3.
            string[] steps = (text ?? "").Split('|');
            for (int i = 0; i < steps.Length && i < 3; i++)
            {
                if (string.IsNullOrWhiteSpace(steps[i])) continue;
                foreach (var r in Requirements(db, steps[i], "lasso upgrade " + (i + 2)))
                {
                    // m_amount 0 with the cost in m_amountPerLevel makes the resource count only
                    // toward upgrades, not the first craft.
                    var upgrade = new Piece.Requirement { m_resItem = r.m_resItem, m_amount = 0, m_amountPerLevel = r.m_amount, m_recover = true };
                    upgradeLevel[upgrade] = i + 2;
                    all.Add(upgrade);
                }
            }
            return all.ToArray();
        }

        internal static Piece.Requirement[] Requirements(ObjectDB db, string text, string what)
        {
            var skippedResources = new List<string>();
            var parsedResources = new List<Piece.Requirement>();
            foreach (var pair in LeashMath.ParseRecipe(text, skippedResources))
            {
                var prefab = db.GetItemPrefab(pair.Key);
                var item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                // Names with no item prefab are collected and reported in one warning instead of
                // stopping the parse.
                if (item == null) { skippedResources.Add(pair.Key); continue; }
                parsedResources.Add(new Piece.Requirement { m_resItem = item, m_amount = pair.Value, m_recover = true });
            }
            if (skippedResources.Count > 0) Plugin.Warn(what + " recipe: skipped " + string.Join(", ", skippedResources));
            // A recipe that parses to nothing costs four LeatherScraps, so it is never free.
            if (parsedResources.Count == 0) parsedResources.Add(new Piece.Requirement { m_resItem = db.GetItemPrefab("LeatherScraps").GetComponent<ItemDrop>(), m_amount = 4, m_recover = true });
            return parsedResources.ToArray();
        }

        internal static CraftingStation Station(ObjectDB db, string name)
        {
            // A blank name means crafting by hand, and no warning is logged for it.
            if (string.IsNullOrWhiteSpace(name)) return null;
            name = name.Trim();

            // The station is looked up, in order, as a scene prefab, then among stations already
            // used by recipes, then among any loaded CraftingStation objects.
            var prefab = ZNetScene.instance?.GetPrefab(name);
            var station = prefab != null ? prefab.GetComponent<CraftingStation>() : null;
            if (station == null)
                station = db.m_recipes.Select(r => r != null ? r.m_craftingStation : null).FirstOrDefault(s => s != null && s.name == name);
            if (station == null)
                station = Resources.FindObjectsOfTypeAll<CraftingStation>().FirstOrDefault(s => s.name == name);
            if (station == null)
                Plugin.Warn("no crafting station " + name + ": crafted by hand");
            return station;
        }


        static Sprite Icon(Spec spec)
        {
            var tex = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            var pixels = new Color[128 * 128];
            // Draws a textured ring. A pixel counts when its distance from (cx, cy) is within
            // thick of radius. Brightness falls from the ring's midline to its edges, twist sets
            // how many grain waves run around it, and alpha fades near the edge. With thick 4 and
            // k 3.5, alpha is 0.75.
            void Ring(float cx, float cy, float radius, float thick, float twist)
            {
                for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    float d = Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
                    float k = Mathf.Abs(d - radius);
                    if (k > thick) continue;
                    float shade = 1f - k / thick;
                    float grain = 0.5f + 0.5f * Mathf.Sin(Mathf.Atan2(y - cy, x - cx) * twist + k * 0.9f);
                    Color c = Color.Lerp(spec.dark, spec.light, shade * 0.7f + grain * 0.3f);
                    float a = Mathf.Clamp01((thick - k) * 1.5f);
                    int i = y * 128 + x;
                    // Blending onto the existing pixel lets later rings draw over earlier ones.
                    // Pixels no ring touches keep Color's default, transparent black.
                    pixels[i] = Color.Lerp(pixels[i], new Color(c.r, c.g, c.b, 1f), a);
                }
            }
            switch (spec.kind)
            {
                case Kind.Chain:
                    // Eight small links sit 45° apart on a circle of radius 38. For i = 2 the
                    // angle is π/2, which puts the link at (64, 102).
                    for (int i = 0; i < 8; i++)
                    {
                        float a = i * Mathf.PI * 2f / 8;
                        Ring(64 + Mathf.Cos(a) * 38, 64 + Mathf.Sin(a) * 38, 11, 4, 0);
                    }
                    break;
                case Kind.Strap:
                    Ring(56, 58, 36, 10, 4);
                    Ring(56, 58, 21, 8, 4);
                    Ring(98, 96, 13, 5, 4);    // buckle
                    break;
                case Kind.Lasso:
                    Ring(44, 44, 22, 6, 14);
                    Ring(80, 80, 40, 4, 14);
                    break;
                default:
                    Ring(56, 58, 38, 9, 14);
                    Ring(56, 58, 24, 8, 14);
                    Ring(98, 96, 14, 6, 14);
                    break;
            }
            tex.SetPixels(pixels);
            tex.Apply();
            var sprite = Sprite.Create(tex, new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = spec.prefab + "Icon";
            return sprite;
        }

        internal static void Words(Localization localization, string language)
        {
            if (localization == null) return;
            // Config text is switched to the language first, separately from the word list below.
            ConfigText.Apply(language);

            bool ru = language == "Russian";
            try
            {
                // One AddWord method is fetched and shared with the other modules. They all share
                // one try, so a failure also skips the words of the modules after it.
                var add = HarmonyLib.AccessTools.Method(typeof(Localization), "AddWord");
                foreach (var spec in Specs)
                {
                    // The token's leading '$' is stripped to form the key.
                    add.Invoke(localization, new object[] { spec.token.Substring(1), ru ? spec.ru : spec.en });
                    add.Invoke(localization, new object[] { spec.token.Substring(1) + "_desc", ru ? spec.descRu : spec.descEn });
                }
                Feeder.Words(localization, add, ru);
                Tutorials.Words(localization, add, ru);
                Bait.Words(localization, add, ru);
                Riding.Words(localization, add, ru);
                Husbandry.Words(localization, add, ru);
                Herds.Words(localization, add, ru);
            }
            catch (Exception e) { Plugin.Warn("words: " + e.Message); }
        }


        internal static IEnumerable<ItemDrop.ItemData> All(Player player)
        {
            var inv = player?.GetInventory();
            // A missing player or inventory gives an empty sequence, not null.
            return inv == null ? Enumerable.Empty<ItemDrop.ItemData>() : inv.GetAllItems().Where(Is);
        }

        internal static string Tag(ItemDrop.ItemData item)
        {
            return item.m_customData != null && item.m_customData.TryGetValue(TagKey, out string v) ? v : null;
        }

        internal static void SetTag(ItemDrop.ItemData item, string id)
        {
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            // A null id removes the tag, which unties the leash from its creature.
            if (id == null) item.m_customData.Remove(TagKey);
            else item.m_customData[TagKey] = id;
        }


        /// <summary>
        /// Free splits this "UserID:ID" form back apart to find the creature's ZDO.
        /// </summary>
        internal static string Id(ZDOID id) { return id.UserID + ":" + id.ID; }

        // The leash belonging to this creature, wherever in the inventory it is.
        internal static ItemDrop.ItemData Holding(Player player, ZDOID creature)
        {
            string id = Id(creature);
            return All(player).FirstOrDefault(i => Tag(i) == id);
        }

        internal static bool Free(ItemDrop.ItemData item, Player player)
        {
            string tag = Tag(item);
            // An untagged leash is free only while it has durability left.
            if (tag == null) return item.m_durability > 0f;
            foreach (var link in Link.All)
                if (link.Mine && link.nview.IsValid() && Id(link.nview.GetZDO().m_uid) == tag) return false;
            // Also refuse while the tagged creature's Link has not loaded yet but its
            // holder is this player.
            string[] parts = tag.Split(':');
            if (parts.Length == 2 && long.TryParse(parts[0], out long uidUser) && uint.TryParse(parts[1], out uint uidId)
                && ZDOMan.instance != null)
            {
                ZDO creature = ZDOMan.instance.GetZDO(new ZDOID(uidUser, uidId));
                // A tag that is not in the "UserID:ID" form skips this check.
                if (creature != null && player != null && creature.GetLong(Link.KHolder, 0L) == player.GetPlayerID()) return false;
            }
            // A tag whose creature is no longer held by this player does not block the leash; only
            // durability decides then.
            return item.m_durability > 0f;
        }

        internal static List<ItemDrop.ItemData> FreeOf(Player player, params Kind[] kinds)
        {
            // All only yields recognised items, so Of(i) is not null here.
            return All(player).Where(i => kinds.Contains(Of(i).kind) && Free(i, player)).ToList();
        }

        internal static int Count(Player player)
        {
            // The lasso is not counted as a leash.
            return All(player).Count(i => Of(i).kind != Kind.Lasso);
        }
    }
}
