/*
 * Defines three craftable bait items and lets the local player throw food or bait so that nearby
 * animals come to eat it and, if it was bait, calm down. Bind attaches config entries to each
 * Spec. Both Register overloads call Ensure, which clones a base item once per spec.
 * Register(ObjectDB) also rebuilds the recipes and fills each spec's foods set, which Eats and
 * Lures read later. Throw marks the dropped item's ZDO with KBait, Farther lets a MonsterAI find
 * the nearest marked drop, Ate writes a calm-until network time into the animal's KCalm, and Calm,
 * CalmLeft and Disturbed read or clear it. Hand (bait held in the right hand) and Keys (bait key
 * held) share Aim, Preview and Throw, and they keep their mode in the static held and aiming
 * flags, which Reset clears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace Leash;

// ============================================================
// Приманка: бросаешь еду перед кабаном/волком/локсом — он подходит, съедает и успокаивается, потом можно на поводок.
// Успокоение хранится в ZDO зверя (KCalm) до заданного времени.
// ============================================================
internal static class Bait
{
    // Описание приманки: префаб, токен, базовый предмет, тексты, рецепт и станция по умолчанию.
    // Приманка считается каждым продуктом из своего рецепта (foods).
    internal sealed class Spec
    {
        /// <summary>
        /// prefab becomes the clone's object name and the key of its ZNetScene hash, token is
        /// written into the clone's shared m_name so that Of can recognise the item, and baseItem
        /// names the prefab that Ensure clones.
        /// </summary>
        internal string prefab, token, baseItem;
        internal string ru, en, descRu, descEn, recipe, station;
        internal ConfigEntryRef config;                               // записи конфига этой приманки
        /// <summary>
        /// Holds the shared m_name of each resolved ingredient. It stays empty until
        /// Register(ObjectDB) builds the recipe, and until then Eats returns false for this bait.
        /// </summary>
        internal HashSet<string> foods = new();                       // продукты рецепта
        /// <summary>
        /// Stays null until Ensure succeeds. Both Register overloads skip the spec while it is
        /// null.
        /// </summary>
        internal GameObject made;
    }
    /// <summary>
    /// Holds the two config entries bound for one spec in Bind. Register(ObjectDB) reads their
    /// current values every time it runs.
    /// </summary>
    internal sealed class ConfigEntryRef
    {
        internal ConfigEntry<string> recipe, station;
    }

    /// <summary>
    /// Bind pairs each entry by index with its config section, so this order has to match the
    /// sections array there.
    /// </summary>
    internal static readonly Bait.Spec[] Specs =
    [
        new Bait.Spec
        {
            prefab = "WelvotraBaitSweet", token = "$item_welvotra_bait_sweet", baseItem = "Honey",
            ru = "Сладкая приманка", en = "Sweet bait",
            recipe = "Raspberry:3,Blueberries:3,Honey:1", station = "piece_workbench",
            descRu = "Ягоды с мёдом для кабана. Возьми в руку и держи колёсико мыши, чтобы прицелиться, отпусти — бросок; ЛКМ кладёт перед собой. Кабан подойдёт, съест и успокоится — можно надеть поводок.",
            descEn = "Berries and honey, for boars. Hold it in your hand, hold the mouse wheel to aim, let go to throw; left click sets it down. The boar comes, eats and calms down - time for a leash.",
        },
        new Bait.Spec
        {
            prefab = "WelvotraBaitMeat", token = "$item_welvotra_bait_meat", baseItem = "RawMeat",
            ru = "Мясная приманка", en = "Meat bait",
            recipe = "RawMeat:2,Dandelion:2", station = "piece_workbench",
            descRu = "Мясо с одуванчиком для волка. Возьми в руку и держи колёсико мыши, чтобы прицелиться, отпусти — бросок; ЛКМ кладёт перед собой. Волк подойдёт, съест и успокоится.",
            descEn = "Meat with dandelion, for wolves. Hold it in your hand, hold the mouse wheel to aim, let go to throw; left click sets it down. The wolf comes, eats and calms down.",
        },
        new Bait.Spec
        {
            prefab = "WelvotraBaitGrain", token = "$item_welvotra_bait_grain", baseItem = "Barley",
            ru = "Зерновая приманка", en = "Grain bait",
            recipe = "Cloudberry:3,Barley:3", station = "piece_cauldron",
            descRu = "Морошка с ячменём для локса. Возьми в руку и держи колёсико мыши, чтобы прицелиться, отпусти — бросок; ЛКМ кладёт перед собой. Локс подойдёт, съест и успокоится.",
            descEn = "Cloudberries with barley, for lox. Hold it in your hand, hold the mouse wheel to aim, let go to throw; left click sets it down. The lox comes, eats and calms down.",
        },
    ];

    /// <summary>
    /// Recognises bait only by the shared m_name that Ensure set to the spec's token. It returns
    /// null for a null item, an item with no shared data, or ordinary food.
    /// </summary>
    internal static Bait.Spec Of(ItemDrop.ItemData item) =>
        item?.m_shared != null ? Bait.Specs.FirstOrDefault(s => s.token == item.m_shared.m_name) : null;

    internal static void Bind(ConfigFile config)
    {
        // Needs one section per spec, in the same order as Specs.
        string[] sections = ["BaitSweet", "BaitMeat", "BaitGrain"];                          // каждая приманка — в своей секции
        for (int i = 0; i < Bait.Specs.Length; i++)                                           // рецепт и верстак настраиваются по отдельности
        {
            var spec = Bait.Specs[i];
            // The defaults are the spec's own recipe and station fields. After binding, recipes
            // are read only from these entries.
            spec.config = new Bait.ConfigEntryRef { recipe = config.Bind(sections[i], "Ingredients", spec.recipe,
                "Из чего делается: «Предмет:количество» через запятую. Приманка считается каждым из этих предметов: на неё идёт и успокаивается тот, кто ест хоть один из них."),
                station = config.Bind(sections[i], "Station", spec.station, "Где делается (имя префаба станции; пусто — руками).") };
            // Either entry changing at runtime calls Item.Register with the ObjectDB instance that
            // exists at that moment.
            spec.config.recipe.SettingChanged += (_, _) => Item.Register(ObjectDB.instance);
            spec.config.station.SettingChanged += (_, _) => Item.Register(ObjectDB.instance);
        }
    }

    // Клон базового предмета со своей копией общих данных, именем, моделью и иконкой.
    static void Ensure(Bait.Spec spec, Func<string, GameObject> find)
    {
        // Both Register overloads call this, and this early return makes the cloning happen only
        // once per spec.
        if (spec.made != null) return;
        // Falls back to Honey when the lookup does not find the base prefab. If neither is found,
        // made stays null and a later call tries again.
        var baseItem = find(spec.baseItem) ?? find("Honey");
        if (baseItem == null || baseItem.GetComponent<ItemDrop>() == null) return;

        // The holder is created once and kept inactive, so the clones parented under it stay
        // inactive. DontDestroyOnLoad keeps them alive across scene loads.
        if (Bait.holder == null)
        {
            Bait.holder = new GameObject("WelvotraLeashBaits");
            Bait.holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(Bait.holder);
        }

        var clone = UnityEngine.Object.Instantiate(baseItem, Bait.holder.transform);
        clone.name = spec.prefab;
        var drop = clone.GetComponent<ItemDrop>();
        // MemberwiseClone is protected, so it is called through reflection. It makes a shallow
        // copy, which means reference-type fields such as the icon array still point at the base
        // item's data until they are replaced.
        var shared = (ItemDrop.ItemData.SharedData)AccessTools.Method(typeof(object), "MemberwiseClone").Invoke(drop.m_itemData.m_shared, null);
        drop.m_itemData.m_shared = shared;                                  // своя копия, иначе испортим исходный предмет
        // Pointing the drop prefab at the clone makes a dropped stack spawn the bait instead of
        // the base item.
        drop.m_itemData.m_dropPrefab = clone;

        shared.m_name = spec.token;
        // The "_desc" key matches the second entry that Words adds.
        shared.m_description = spec.token + "_desc";
        shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;     // можно взять в руку и бросить
        shared.m_animationState = ItemDrop.ItemData.AnimationState.OneHanded; // держится в одной руке
        shared.m_food = shared.m_foodStamina = shared.m_foodEitr = 0f;      // в инвентаре лежит приманка, а не еда
        shared.m_consumeStatusEffect = null;
        shared.m_equipStatusEffect = null;
        shared.m_useDurability = false;
        shared.m_maxStackSize = 20;
        shared.m_weight = 0.3f;
        shared.m_teleportable = true;
        shared.m_damages = default;

        BaitLook.Apply(clone, spec.prefab);                                 // своя 3D-модель
        // Only the sweet and meat prefab names get their own icon name; any other prefab uses the
        // grain icon. BaitLook.Icon is used only when Art.Sprite returns null.
        var icon = Art.Sprite(spec.prefab == "WelvotraBaitSweet" ? "icon_bait_sweet" : spec.prefab == "WelvotraBaitMeat" ? "icon_bait_meat" : "icon_bait_grain")
                   ?? BaitLook.Icon(spec.prefab);                           // иконка — своя из картинки, или нарисованная с модели
        // When no icon is found, the clone keeps the base item's icon array from the shallow copy.
        if (icon != null) shared.m_icons = new[] { icon };
        // This is set last, so an early return above leaves made null and the next call tries
        // again.
        spec.made = clone;
    }

    internal static void Register(ObjectDB db)
    {
        // UpdateRegisters runs only when at least one clone was newly added, so calling this again
        // does nothing to the item list.
        bool any = false;
        foreach (var spec in Bait.Specs)
        {
            Ensure(spec, n => db.GetItemPrefab(n));
            // The Contains check stops repeated calls from adding the same prefab twice.
            if (spec.made == null || db.m_items.Contains(spec.made)) continue;
            db.m_items.Add(spec.made);
            any = true;
        }
        if (any) db.UpdateRegisters();

        // Рецепты пересобираются по конфигу.
        foreach (var spec in Bait.Specs.Where(x => x.made != null))
        {
            string name = "Recipe_" + spec.prefab;
            // Any earlier recipe with this name is removed first, so running this again after a
            // config change replaces the recipe instead of stacking duplicates.
            db.m_recipes.RemoveAll(r => r != null && r.name == name);
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = name;
            recipe.m_item = spec.made.GetComponent<ItemDrop>();
            // Each craft yields two baits.
            recipe.m_amount = 2;
            recipe.m_enabled = !Plugin.LeashOnly.Value;                     // в «только поводки» рецепт выключен, но предмет остаётся
            recipe.m_resources = Item.Requirements(db, spec.config.recipe.Value, spec.prefab);
            recipe.m_craftingStation = Item.Station(db, spec.config.station.Value);
            recipe.m_minStationLevel = 1;
            db.m_recipes.Add(recipe);

            // foods is rebuilt from the ingredients that resolved, and ingredients with no item
            // are skipped. For example, if the sweet default "Raspberry:3,Blueberries:3,Honey:1"
            // resolves fully, foods holds those three items' shared names, so any animal that eats
            // one of them accepts the sweet bait.
            spec.foods = new HashSet<string>(recipe.m_resources.Where(r => r.m_resItem != null).Select(r => r.m_resItem.m_itemData.m_shared.m_name));
        }
    }

    internal static void Register(ZNetScene scene)
    {
        // Each clone is registered under the stable hash of its name in both m_prefabs and
        // m_namedPrefabs. A hash that is already present is skipped, so calling this again adds
        // nothing.
        foreach (var spec in Bait.Specs)
        {
            Ensure(spec, n => scene.GetPrefab(n));
            if (spec.made == null) continue;
            int hash = spec.made.name.GetStableHashCode();
            if (scene.m_namedPrefabs.ContainsKey(hash)) continue;
            scene.m_prefabs.Add(spec.made);
            scene.m_namedPrefabs.Add(hash, spec.made);
        }
    }

    internal static void Words(Localization localization, System.Reflection.MethodInfo add, bool ru)
    {
        foreach (var spec in Bait.Specs)
        {
            // Substring(1) drops the token's first character to form the key, and add is invoked
            // through reflection with the key and the text for the chosen language.
            add.Invoke(localization, [spec.token.Substring(1), ru ? spec.ru : spec.en]);
            add.Invoke(localization, [spec.token.Substring(1) + "_desc", ru ? spec.descRu : spec.descEn]);
        }
    }

    // Зверь ест приманку, если ест хоть один продукт из её рецепта.
    internal static bool Eats(MonsterAI ai, ItemDrop.ItemData item)
    {
        // Returns false for anything that is not bait.
        var spec = Bait.Of(item);
        if (spec == null || ai.m_consumeItems == null) return false;
        // Matches when any item in the AI's consume list has a name in foods. For example, a boar
        // that eats raspberries accepts the sweet bait even though it never eats the bait item
        // itself.
        return ai.m_consumeItems.Any(c => c != null && spec.foods.Contains(c.m_itemData.m_shared.m_name));
    }

    // Приманка — любой продукт своего рецепта. Обычная еда — только если это разрешено настройкой.
    static bool Lures(MonsterAI ai, ItemDrop drop)
    {
        // Recipe matching is tried first. Ordinary food is refused when OrdinaryFoodLures is off,
        // and otherwise it lures only an animal whose consume list contains that exact item name.
        if (drop == null || drop.m_itemData == null) return false;
        if (Bait.Eats(ai, drop.m_itemData)) return true;
        if (!Plugin.OrdinaryFoodLures.Value && Bait.Of(drop.m_itemData) == null) return false;
        return ai.m_consumeItems != null && ai.m_consumeItems.Any(c => c != null && c.m_itemData.m_shared.m_name == drop.m_itemData.m_shared.m_name);
    }

    static bool IsBait(ItemDrop drop)
    {
        var nview = drop != null ? drop.GetComponent<ZNetView>() : null;
        // KBait holds the thrower's player ID, which Throw sets; a value of 0, or a missing key,
        // means the item was not thrown.
        return nview != null && nview.IsValid() && nview.GetZDO().GetLong(Bait.KBait, 0L) != 0L;
    }

    // Ближайшая брошенная приманка в радиусе, в том же загоне, что и зверь, и до которой есть путь.
    internal static ItemDrop Farther(MonsterAI ai)
    {
        // An animal that eats nothing cannot be lured.
        if (ai.m_consumeItems == null || ai.m_consumeItems.Count == 0) return null;
        // best starts at the configured radius and shrinks with each hit, so only drops strictly
        // inside the radius and closer than the previous best are kept.
        float best = Plugin.BaitRadius.Value;
        ItemDrop found = null;
        var spot = ai.transform.position;
        var mine = Pens.At(spot);
        foreach (var drop in ItemDrop.s_instances)
        {
            if (drop == null) continue;
            float d = Vector3.Distance(drop.transform.position, spot);
            // Distance is checked first, so the ZDO and consume-list checks run only for drops
            // that could become the new nearest.
            if (d >= best) continue;
            if (!Bait.IsBait(drop) || !Bait.Lures(ai, drop)) continue;
            // Pens are compared by reference, so an animal outside every pen matches a drop that
            // is also outside every pen.
            if ((object)Pens.At(drop.transform.position) != (object)mine) continue;   // не тот загон — мимо
            best = d;
            found = drop;
        }
        // Only the nearest drop is tested for a path. If it cannot be reached, the result is null
        // and farther drops are not tried.
        return found != null && ai.HavePath(found.transform.position) ? found : null;
    }

    /// <summary>
    /// The keys are stable hashes of fixed strings, so every peer reads and writes the same ZDO
    /// fields.
    /// </summary>
    internal static readonly int KBait = "welvotra_leash_bait".GetStableHashCode();
    internal static readonly int KCalm = "welvotra_leash_calm".GetStableHashCode();

    internal static bool Calm(Character c)
    {
        var nview = c != null ? c.GetComponent<ZNetView>() : null;
        if (nview == null || !nview.IsValid() || ZNet.instance == null) return false;
        // KCalm stores the network time in seconds at which calm ends, and the default 0 always
        // reads as not calm.
        return nview.GetZDO().GetFloat(Bait.KCalm, 0f) > ZNet.instance.GetTimeSeconds();
    }

    internal static float CalmLeft(Character c)
    {
        var nview = c != null ? c.GetComponent<ZNetView>() : null;
        if (nview == null || !nview.IsValid() || ZNet.instance == null) return 0f;
        // For example, KCalm 1300 at network time 1250 gives 50 seconds. Once that time has
        // passed, the result is clamped to 0.
        return Mathf.Max(0f, (float)(nview.GetZDO().GetFloat(Bait.KCalm, 0f) - ZNet.instance.GetTimeSeconds()));
    }

    internal static void Ate(Tameable tame, ItemDrop item)
    {
        // Only bait calms an animal; ordinary food that lured it does nothing here.
        if (item == null || Bait.Of(item.m_itemData) == null) return;
        var c = tame.GetComponent<Character>();
        var nview = tame.GetComponent<ZNetView>();
        // Only the ZDO owner writes the calm time, and animals that are already tamed are skipped.
        if (c == null || nview == null || !nview.IsOwner() || c.IsTamed()) return;
        if (c.IsBoss() && !Plugin.CalmBosses.Value) return;                               // боссов — только если разрешено
        if (c.GetMaxHealth() > Plugin.CalmMaxHealth.Value) return;                         // слишком крупных не успокаиваем

        // Пойманного страхом без поводка не успокаиваем.
        if (Plugin.On(Plugin.Fear) && Taming.Trapped(c) && c.GetComponent<Link>()?.Leashed != true) return;

        // For example, at network time 1000 with CalmSeconds 300, KCalm becomes 1300.
        nview.GetZDO().Set(Bait.KCalm, (float)(ZNet.instance.GetTimeSeconds() + Plugin.CalmSeconds.Value));
        Husbandry.Gain(c.transform.position, 2f);                                         // уход — отдельная механика, поверх
        var ai = c.GetComponent<BaseAI>();
        if (ai != null) ai.SetAlerted(false);                                             // подойдёт — и всё, в драку не полезет
        Plugin.Debug($"calm: {c.m_name} for {Plugin.CalmSeconds.Value} s");
    }

    internal static void Disturbed(Character c)                                            // ударили — встрепенётся
    {
        var nview = c != null ? c.GetComponent<ZNetView>() : null;
        // Only the owner clears the value, and only while the animal is calm. Writing 0 makes Calm
        // false at once.
        if (nview != null && nview.IsValid() && nview.IsOwner() && Bait.Calm(c))
            nview.GetZDO().Set(Bait.KCalm, 0f);
    }

    // ============================================================================================
    // Бросок. Клавиша приманки: держишь — колёсиком выбираешь еду и видишь дугу, отпускаешь — бросок.
    // Приманка в руке: ПКМ держишь — дуга, отпускаешь — бросок; ЛКМ — положить перед собой.
    // ============================================================================================

    // Всё, что можно бросить: сделанная приманка, а за ней любая еда.
    static List<ItemDrop.ItemData> Foods(Player player)
    {
        // The list puts bait items first, then consumables or anything with food value, each in
        // inventory order.
        var inv = player.GetInventory().GetAllItems();
        var made = inv.Where(i => Bait.Of(i) != null).ToList();                                // приманка — первой
        made.AddRange(inv.Where(i => Bait.Of(i) == null && (i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable || i.m_shared.m_food > 0f)));
        // Grouping by shared name keeps the first entry of each kind, so several stacks of one
        // item show up once and bait stays ahead of food.
        return made.GroupBy(i => i.m_shared.m_name).Select(g => g.First()).ToList();
    }

    static bool held;                         // удерживается клавиша приманки: листаешь, пока она зажата
    /// <summary>
    /// Index into the Foods list. It persists between presses and is wrapped against the current
    /// list length before use.
    /// </summary>
    static int choice;

    internal static bool Held => Bait.held;

    internal static void Reset()
    {
        // Clears both throwing modes and hides the arc without throwing anything.
        Bait.held = false;
        Bait.aiming = false;
        Bait.Hide();
    }

    static bool aiming;                        // ПКМ зажат: дуга, отпустишь — бросок
    static LineRenderer arc;                   // дуга — LineRenderer рядом с игроком
    static Material lineMaterial;

    internal static bool Aiming => Bait.aiming;

    // Приманка в правой руке, иначе null.
    internal static ItemDrop.ItemData InHand(Player player)
    {
        var item = player != null ? player.GetRightItem() : null;
        return item != null && Bait.Of(item) != null ? item : null;
    }

    /// <summary>
    /// Secondary reports that the button is held, while PrimaryDown is true only on the frame the
    /// button goes down.
    /// </summary>
    static bool Secondary => ZInput.GetButton("SecondaryAttack") || ZInput.GetButton("JoySecondaryAttack");
    static bool PrimaryDown => ZInput.GetButtonDown("Attack") || ZInput.GetButtonDown("JoyAttack");

    // ПКМ держишь — рисуется дуга, отпускаешь — бросок. ЛКМ — просто кладёшь перед собой.
    internal static string Hand(Player player)
    {
        var item = Bait.InHand(player);
        // Leaving the bait-in-hand state, or opening placement mode or the radial menu, cancels
        // aiming without a throw.
        if (item == null || player.InPlaceMode() || Hud.InRadial())
        {
            if (Bait.aiming) { Bait.aiming = false; Bait.Hide(); }
            return null;
        }
        // The aim is recomputed every frame, so a release throws with the aim from that frame.
        Bait.Aim(player, out var from, out var velocity);

        if (Bait.Secondary)
        {
            Bait.aiming = true;
            Bait.Preview(from, velocity);
            return null;
        }

        // aiming is true only after a frame with the button held, so each hold produces exactly
        // one throw, on the first frame after release.
        if (Bait.aiming)                                         // ПКМ отпустили: бросок по дуге
        {
            Bait.aiming = false;
            Bait.Hide();
            Bait.Throw(player, item, from, velocity);
            return null;
        }

        if (Bait.PrimaryDown)                                    // ЛКМ — просто положить перед собой
        {
            Bait.Place(player, item);
            return null;
        }
        // Always returns null; the button hints for this mode come from KeyHintsLook instead.
        return null;
    }

    // Положить перед собой: тот же бросок с нулевой скоростью.
    static void Place(Player player, ItemDrop.ItemData item)
    {
        var up = Planet.Up(player.transform.position);
        // Removes the component of the facing along up, so the drop point lies 1.2 ahead on the
        // ground plane and 0.6 above it, whatever the camera pitch.
        var forward = player.transform.forward - up * Vector3.Dot(player.transform.forward, up);
        var pos = player.transform.position + forward.normalized * 1.2f + up * 0.6f;
        Bait.Throw(player, item, pos, Vector3.zero);
    }

    // Пока приманка в руке у локального игрока, атака не идёт.
    internal static bool BlocksAttack(Humanoid who)
    {
        // Only the local player is blocked, and only while the right hand holds bait.
        return who is Player player && player == Player.m_localPlayer && Bait.InHand(player) != null;
    }

    // Подсказки клавиш: свои слова в тех же полях; исходные запоминаются и возвращаются.
    static readonly Dictionary<TMPro.TMP_Text, string> hintWords = new();

    internal static void KeyHintsLook(KeyHints hints)
    {
        var player = Player.m_localPlayer;
        // The bait hints take over only while the combat hints are visible and bait is in the
        // right hand.
        if (player != null && hints.m_combatHints != null && hints.m_combatHints.activeSelf && Bait.InHand(player) != null)
        {
            // Подсказку натяжения лука гасим
            hints.m_bowDrawGP.SetActive(false);
            hints.m_bowDrawKB.SetActive(false);

            // ЛКМ — положить, ПКМ — бросить
            foreach (var row in new[] { hints.m_primaryAttackGP, hints.m_primaryAttackKB })
            { row.SetActive(!Bait.aiming); Bait.Label(row, Plugin.T("Положить перед собой", "Set down in front")); }

            foreach (var row in new[] { hints.m_secondaryAttackGP, hints.m_secondaryAttackKB })
            { row.SetActive(true); Bait.Label(row, Bait.aiming ? Plugin.T("Отпустить: бросить", "Release to throw") : Plugin.T("Держать: бросить по дуге", "Hold to throw along the arc")); }
            return;
        }

        // Once bait is no longer in hand, the original texts are restored a single time and the
        // map is cleared, so later frames return here straight away.
        if (Bait.hintWords.Count == 0) return;                            // возвращаем исходные слова
        foreach (var original in Bait.hintWords)
            if (original.Key != null) original.Key.text = original.Value;
        Bait.hintWords.Clear();
    }

    static void Label(GameObject row, string words)
    {
        // Includes inactive children, so rows that are currently hidden can still be relabelled.
        var texts = row != null ? row.GetComponentsInChildren<TMPro.TMP_Text>(true) : null;
        // только прямые потомки строки
        var label = texts?.FirstOrDefault(t => t.transform.parent == row.transform);
        if (label == null) return;
        // Only the first original text is recorded, so relabelling every frame never overwrites it
        // with this code's own words.
        if (!Bait.hintWords.ContainsKey(label)) Bait.hintWords[label] = label.text;
        // The text is assigned only when it differs, which avoids setting it again on every frame.
        if (label.text != words) label.text = words;
    }

    // Клавиша приманки: держишь — выбираешь еду колёсиком, отпускаешь — бросок.
    // Возвращает строку подсказки или null.
    internal static string Keys(Player player)
    {
        var key = Plugin.BaitKey.Value;
        // Setting the key to None turns this mode off.
        if (key == KeyCode.None) return null;

        // held turns on during the press frame and stays on until the release is seen below.
        if (ZInput.GetKeyDown(key, false)) Bait.held = true;
        if (!Bait.held) return null;

        var foods = Bait.Foods(player);
        if (foods.Count == 0)                                             // бросать нечего
        {
            // With nothing to throw, the hold ends at once and a message is shown instead of a
            // hint.
            Bait.held = false;
            Bait.Hide();
            player.Message(MessageHud.MessageType.Center, Plugin.T("Нечего бросить: нужна еда или приманка", "Nothing to throw: you need food or bait"));
            return null;
        }

        Commands.Reading = true;
        float scroll = ZInput.GetMouseScrollWheel();
        Commands.Reading = false;
        // Any scroll larger than 0.01 moves the choice by one step per frame: up goes back and
        // down goes forward.
        if (Mathf.Abs(scroll) > 0.01f) Bait.choice += scroll > 0f ? -1 : 1;
        // Double modulo wraps both negative and stale values. For example, with four foods a
        // choice of -1 becomes (-1 % 4 + 4) % 4 = 3, and if the list shrinks to three a choice of
        // 5 becomes 2.
        Bait.choice = (Bait.choice % foods.Count + foods.Count) % foods.Count;
        var food = foods[Bait.choice];

        Bait.Aim(player, out var from, out var velocity);
        Bait.Preview(from, velocity);

        // Отпустили клавишу — бросок.
        if (ZInput.GetKeyUp(key, false) || !ZInput.GetKey(key, false))
        {
            // The check above accepts either the key-up event or the key no longer being held, so
            // a release is not missed if the key-up frame is not seen.
            Bait.held = false;
            Bait.Hide();
            Bait.Throw(player, food, from, velocity);
            return null;
        }

        string name = Localization.instance.Localize(food.m_shared.m_name);
        // Only bait gets the "calms" label, matching Ate, which calms only for bait.
        string calm = Bait.Of(food) != null ? Plugin.T(" — успокаивает", " — calms") : Plugin.T(" — только приманивает", " — lures only");
        return Plugin.T("Приманка: ", "Bait: ") + "<color=yellow>‹ " + name + " ›</color>" + calm + Plugin.T(" (колесо — выбор, отпустить — бросить)", " (wheel to pick, release to throw)");
    }

    static void Aim(Player player, out Vector3 from, out Vector3 velocity)
    {
        // Without a game camera, the player's own facing is used.
        var cam = GameCamera.instance != null ? GameCamera.instance.transform : player.transform;
        var up = Planet.Up(player.transform.position);
        var hand = player.GetComponent<VisEquipment>();
        // Throws start at the right hand, or 1.4 above the player's feet when there is no hand.
        from = hand != null && hand.m_rightHand != null ? hand.m_rightHand.position : player.transform.position + up * 1.4f;
        // Tilts the camera's forward toward up by 0.3 and then normalises it. Looking level, this
        // gives an elevation of about 17 degrees, and the result is scaled by BaitSpeed.
        var dir = (cam.forward + up * 0.3f).normalized;
        velocity = dir * Plugin.BaitSpeed.Value;
    }

    // Дуга броска: шаги по 0.04 с до первого касания, в точке падения — кольцо.
    static readonly List<Vector3> path = [];

    static void Preview(Vector3 from, Vector3 velocity)
    {
        // The arc renderer is created on first use and kept across scenes. Hide only disables it.
        if (Bait.arc == null)
        {
            var host = new GameObject("WelvotraLeashBaitArc");
            UnityEngine.Object.DontDestroyOnLoad(host);
            Bait.arc = host.AddComponent<LineRenderer>();
            Bait.lineMaterial ??= new Material(Shader.Find("Sprites/Default"));
            Bait.arc.sharedMaterial = Bait.lineMaterial;
            Bait.arc.startWidth = 0.04f;
            Bait.arc.endWidth = 0.02f;
            Bait.arc.startColor = new Color(1f, 0.85f, 0.3f, 0.9f);
            Bait.arc.endColor = new Color(1f, 0.6f, 0.2f, 0.6f);
            Bait.arc.numCapVertices = 2;
            Bait.arc.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        Bait.path.Clear();
        var up = Planet.Up(from);
        var points = LeashMath.Ballistic(Planet.ToV(from), Planet.ToV(velocity), Planet.ToV(up),
                                         Physics.gravity.magnitude, 0.04, 80);
        // The arc is tested against these layers, so it also stops at water and vehicles.
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle", "Water");
        var lastPoint = from;
        Bait.path.Add(from);
        Vector3? impact = null;

        // Each step casts a ray from the previous point to the next one. The first hit cuts the
        // path at the hit point and marks where the throw lands.
        for (int i = 1; i < points.Length; i++)
        {
            var point = Planet.ToU(points[i]);
            var step = point - lastPoint;
            // Zero-length steps are skipped, because a ray with no direction would be meaningless.
            if (step.sqrMagnitude > 0.000001f
                && Physics.Raycast(lastPoint, step.normalized, out var hit, step.magnitude, mask, QueryTriggerInteraction.Ignore))
            {
                Bait.path.Add(hit.point);
                impact = hit.point;
                break;
            }
            Bait.path.Add(point);
            lastPoint = point;
        }
        if (impact.HasValue)
        {
            const int ring = 12;                                         // кольцо вместо одной точки в земле
            var center = impact.Value + up * 0.05f;
            // Builds two axes perpendicular to up. If up is nearly parallel to world forward, the
            // cross product is almost zero, so world right is used instead.
            var side = Vector3.Cross(up, Vector3.forward);
            if (side.sqrMagnitude < 0.01f) side = Vector3.Cross(up, Vector3.right);
            side.Normalize();
            var along = Vector3.Cross(up, side);
            // Using <= adds 13 points, so the circle of radius 0.35, lifted 0.05 along up, closes
            // back on its first point.
            for (int i = 0; i <= ring; i++)
            {
                float angle = i * Mathf.PI * 2f / ring;
                Bait.path.Add(center + (side * Mathf.Cos(angle) + along * Mathf.Sin(angle)) * 0.35f);
            }
        }
        Bait.arc.positionCount = Bait.path.Count;
        for (int v = 0; v < Bait.path.Count; v++) Bait.arc.SetPosition(v, Bait.path[v]);
        Bait.arc.enabled = true;
    }

    static void Hide()
    {
        // Does nothing if the arc has never been created.
        if (Bait.arc != null) Bait.arc.enabled = false;
    }

    static void Throw(Player player, ItemDrop.ItemData food, Vector3 from, Vector3 velocity)
    {
        var inv = player.GetInventory();
        // If the chosen item has left the inventory since it was picked, nothing is thrown.
        if (!inv.ContainsItem(food)) return;

        var drop = ItemDrop.DropItem(food, 1, from, Quaternion.identity);
        inv.RemoveItem(food, 1);
        if (drop == null) return;
        drop.m_autoPickup = false;                // не подбирать автоматически
        var nview = drop.GetComponent<ZNetView>();
        // This is the mark that IsBait checks. Thrown ordinary food gets it too, so Farther still
        // considers it, subject to Lures.
        if (nview != null && nview.IsValid()) nview.GetZDO().Set(Bait.KBait, player.GetPlayerID());

        var body = drop.GetComponent<Rigidbody>();
        if (body != null)
        {
            body.linearVelocity = velocity;
            // Adds a random spin with a magnitude of less than 2. Landing is added only when the
            // drop has a Rigidbody.
            body.angularVelocity = UnityEngine.Random.insideUnitSphere * 2f;
            drop.gameObject.AddComponent<Landing>();
        }

        // Свои звери поблизости скоро поищут еду заново
        foreach (var link in Link.All)
            if (link != null && link.monster != null && link.Owner && Vector3.Distance(link.transform.position, from) < Plugin.BaitRadius.Value + 20)
                link.monster.m_consumeSearchTimer = Mathf.Max(link.monster.m_consumeSearchTimer, link.monster.m_consumeSearchInterval - 1.5f);

        Plugin.Debug("bait thrown: " + food.m_shared.m_name);
    }

    // Брошенную приманку не подбирать автоматически.
    internal static void Marked(ItemDrop drop)
    {
        // The check reads the ZDO mark, so it applies to any drop instance whose ZDO carries
        // KBait.
        if (Bait.IsBait(drop)) drop.m_autoPickup = false;
    }

    // Скрытый держатель клонов приманок.
    static GameObject holder;
}
