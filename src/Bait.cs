/*
 * Adds three craftable bait items, throws, places or hand-feeds them, and calms the creatures that
 * eat them for a set time. Each Spec describes one bait; Bind attaches config entries,
 * Register(ObjectDB) and Register(ZNetScene) build and register the item prefab through Ensure,
 * and Words supplies its texts. A dropped bait is marked in its ZDO with the thrower's ID, Farther
 * lets a creature find the nearest marked one, and Ate or Fed writes a calm deadline into the
 * creature's ZDO that Calm and CalmLeft read. Hand and Keys run each frame for the two throw modes
 * and share the aiming arc drawn by Aim and Preview.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Leash;

/// <summary>
/// Приманка: рецепты, бросок с руки, кладка перед собой и кормление с руки.
/// Зверь, съевший приманку, на время успокаивается.
/// </summary>
internal static class Bait
{
    // ----------------------------------------------------------------------
    // Три вида приманки. Рецепты и станции берутся из конфига.
    // ----------------------------------------------------------------------

    internal sealed class ConfigEntryRef
    {
        /// <summary>
        /// Config entry holding the ingredient string in "Item:count" form, comma-separated; Bind
        /// sets it up and Register reads its Value on every run.
        /// </summary>
        internal ConfigEntry<string> recipe;
        /// <summary>
        /// Config entry holding the crafting station prefab name.
        /// </summary>
        internal ConfigEntry<string> station;
    }

    /// <summary>
    /// Static description of one bait plus the state built from it at runtime (config, prefab, food
    /// set).
    /// </summary>
    internal sealed class Spec
    {
        /// <summary>
        /// Name given to the cloned prefab; it is also the key for the ZNetScene hash and the
        /// recipe name "Recipe_" + prefab.
        /// </summary>
        internal string prefab;
        /// <summary>
        /// Shared item name set on the clone; Of and Fed identify baits by this value, and without
        /// its leading '$' it is the localization key.
        /// </summary>
        internal string token;
        /// <summary>
        /// Prefab that Ensure clones as the base of the bait; "Honey" is used if it is not found.
        /// </summary>
        internal string baseItem;
        internal string ru;
        internal string en;
        internal string descRu;
        internal string descEn;
        /// <summary>
        /// Default ingredients, used only as the default value of the config entry.
        /// </summary>
        internal string recipe;
        /// <summary>
        /// Default station, used only as the default value of the config entry.
        /// </summary>
        internal string station;
        /// <summary>
        /// Null until Bind runs; Register dereferences it, so Bind has to come before
        /// Register(ObjectDB).
        /// </summary>
        internal ConfigEntryRef config;
        /// <summary>
        /// Cloned prefab; while it is non-null Ensure returns at once, so the clone is built only
        /// once per spec.
        /// </summary>
        internal GameObject made;
        /// <summary>
        /// Shared names of the recipe's ingredient items, rebuilt on each Register(ObjectDB); Eats
        /// and FeedTarget match a creature's food list against this set.
        /// </summary>
        internal HashSet<string> foods = new HashSet<string>();
    }

    /// <summary>
    /// The array order has to match the section names in Bind, which are indexed by the same
    /// position.
    /// </summary>
    internal static readonly Spec[] Specs =
    [
        new Spec
        {
            prefab = "WelvotraBaitSweet", token = "$item_welvotra_bait_sweet", baseItem = "Honey",
            ru = "Сладкая приманка", en = "Sweet bait",
            recipe = "Raspberry:3,Blueberries:3,Honey:1", station = "piece_workbench",
            descRu = "Ягоды с мёдом для кабана. Возьми в руку и держи колёсико мыши, чтобы прицелиться, отпусти — бросок; ЛКМ кладёт перед собой, а ЛКМ или E по зверю рядом кормит с руки (успокоение дольше). Кабан подойдёт, съест и успокоится — можно надеть поводок.",
            descEn = "Berries and honey, for boars. Hold it in your hand, hold the mouse wheel to aim, let go to throw; left click sets it down, and left click or E on a creature right in front feeds it from the hand (calm lasts longer). The boar comes, eats and calms down - time for a leash."
        },
        new Spec
        {
            prefab = "WelvotraBaitMeat", token = "$item_welvotra_bait_meat", baseItem = "RawMeat",
            ru = "Мясная приманка", en = "Meat bait",
            recipe = "RawMeat:2,Dandelion:2", station = "piece_workbench",
            descRu = "Мясо с одуванчиком для волка. Возьми в руку и держи колёсико мыши, чтобы прицелиться, отпусти — бросок; ЛКМ кладёт перед собой, а ЛКМ или E по зверю рядом кормит с руки (успокоение дольше). Волк подойдёт, съест и успокоится.",
            descEn = "Meat with dandelion, for wolves. Hold it in your hand, hold the mouse wheel to aim, let go to throw; left click sets it down, and left click or E on a creature right in front feeds it from the hand (calm lasts longer). The wolf comes, eats and calms down."
        },
        new Spec
        {
            prefab = "WelvotraBaitGrain", token = "$item_welvotra_bait_grain", baseItem = "Barley",
            ru = "Зерновая приманка", en = "Grain bait",
            recipe = "Cloudberry:3,Barley:3", station = "piece_cauldron",
            descRu = "Морошка с ячменём для локса. Возьми в руку и держи колёсико мыши, чтобы прицелиться, отпусти — бросок; ЛКМ кладёт перед собой, а ЛКМ или E по зверю рядом кормит с руки (успокоение дольше). Локс подойдёт, съест и успокоится.",
            descEn = "Cloudberries with barley, for lox. Hold it in your hand, hold the mouse wheel to aim, let go to throw; left click sets it down, and left click or E on a creature right in front feeds it from the hand (calm lasts longer). The lox comes, eats and calms down."
        }
    ];

    /// <summary>
    /// Inactive parent for every cloned prefab; because it is inactive, the clones stay inactive
    /// templates and do not run as live objects in the scene.
    /// </summary>
    private static GameObject holder;

    /// <summary>
    /// Finds a bait by comparing the item's shared name to each spec's token; null item, null
    /// shared data or an ordinary item gives null.
    /// </summary>
    internal static Spec Of(ItemDrop.ItemData item)
    {
        // Example: an item whose shared name is "$item_welvotra_bait_meat" returns the second
        // spec.
        return item?.m_shared == null ? null : Specs.FirstOrDefault(s => s.token == item.m_shared.m_name);
    }

    /// <summary>
    /// Binds an Ingredients and a Station entry for each spec under its own section; any change to
    /// either one calls Item.Register with the current ObjectDB.
    /// </summary>
    internal static void Bind(ConfigFile config)
    {
        // One section per spec, matched by index to the order of Specs.
        string[] sections = { "BaitSweet", "BaitMeat", "BaitGrain" };
        for (int i = 0; i < Specs.Length; i++)
        {
            Spec s = Specs[i];
            s.config = new ConfigEntryRef
            {
                recipe = config.Bind(sections[i], "Ingredients", s.recipe,
                    "Из чего делается: «Предмет:количество» через запятую. Приманка считается каждым из этих предметов: на неё идёт и успокаивается тот, кто ест хоть один из них."),
                station = config.Bind(sections[i], "Station", s.station,
                    "Где делается (имя префаба станции; пусто — руками).")
            };
            s.config.recipe.SettingChanged += (o, e) => Item.Register(ObjectDB.instance);
            s.config.station.SettingChanged += (o, e) => Item.Register(ObjectDB.instance);
        }
    }

    /// <summary>
    /// Builds the bait prefab from a base item by cloning it and changing the clone's shared data
    /// so it becomes a light one-handed item with no food value; it returns without changes when
    /// the prefab already exists or no base item with an ItemDrop is found.
    /// </summary>
    private static void Ensure(Spec spec, Func<string, GameObject> find)
    {
        if (spec.made != null)
        {
            return;
        }

        // find is a lookup by prefab name supplied by the caller (ObjectDB or ZNetScene), so
        // either registry can build the prefab first and the other then reuses spec.made.
        GameObject baseGo = find(spec.baseItem) ?? find("Honey");
        if (baseGo == null || baseGo.GetComponent<ItemDrop>() == null)
        {
            return;
        }

        // Created lazily and kept across scene loads, so one holder serves every spec and later
        // sessions.
        if (holder == null)
        {
            holder = new GameObject("WelvotraLeashBaits");
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);
        }

        GameObject go = UnityEngine.Object.Instantiate(baseGo, holder.transform);
        go.name = spec.prefab;
        ItemDrop drop = go.GetComponent<ItemDrop>();

        // MemberwiseClone makes a shallow copy of the base item's SharedData, so the field changes
        // below apply to the bait alone and do not alter the base item that other prefabs still
        // share.
        ItemDrop.ItemData.SharedData sh = (ItemDrop.ItemData.SharedData)typeof(object)
            .GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic)
            .Invoke(drop.m_itemData.m_shared, null);
        drop.m_itemData.m_shared = sh;
        // Points the drop prefab at the clone, so the bait drops as the bait and not as the base
        // item.
        drop.m_itemData.m_dropPrefab = go;

        sh.m_name = spec.token;
        // The description key is the token with "_desc" appended, matching the second key that
        // Words adds.
        sh.m_description = spec.token + "_desc";
        // As a one-handed weapon the bait can be held in the right hand, where InHand and Hand
        // look for it.
        sh.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
        sh.m_animationState = ItemDrop.ItemData.AnimationState.OneHanded;
        sh.m_food = sh.m_foodStamina = sh.m_foodEitr = 0f;
        sh.m_consumeStatusEffect = null;
        sh.m_equipStatusEffect = null;
        sh.m_useDurability = false;
        sh.m_maxStackSize = 20;
        sh.m_weight = 0.3f;
        sh.m_teleportable = true;
        // Clears damage inherited from the base item so a swing with the bait deals none.
        sh.m_damages = default;

        BaitLook.Apply(go, spec.prefab);

        // Иконка: своя из Art, иначе из BaitLook.
        Sprite icon = Art.Sprite(spec.prefab == "WelvotraBaitSweet" ? "icon_bait_sweet"
                                       : spec.prefab == "WelvotraBaitMeat" ? "icon_bait_meat"
                                       : "icon_bait_grain") ?? BaitLook.Icon(spec.prefab);
        // When neither source gives a sprite, the base item's icons stay in place.
        if (icon != null)
        {
            sh.m_icons = new[] {icon };
        }

        spec.made = go;
    }

    /// <summary>
    /// Adds each built bait prefab to the item database and then rebuilds its recipe; because the
    /// old recipe with the same name is removed first, the method can run again after a config
    /// change without duplicating anything.
    /// </summary>
    internal static void Register(ObjectDB db)
    {
        // UpdateRegisters runs only when at least one prefab was newly added, so repeated calls
        // skip the rebuild.
        bool added = false;
        foreach (Spec entry in Specs)
        {
            Ensure(entry, n => db.GetItemPrefab(n));
            if (entry.made == null)
            {
                continue;
            }
            if (!db.m_items.Contains(entry.made))
            {
                db.m_items.Add(entry.made);
                added = true;
            }
        }
        if (added)
        {
            db.UpdateRegisters();
        }

        foreach (Spec spec in Specs.Where(x => x.made != null))
        {
            string name = "Recipe_" + spec.prefab;
            // Removes any earlier copy of this recipe so that only the one rebuilt from current
            // config remains.
            db.m_recipes.RemoveAll(r => r != null && r.name == name);

            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = name;
            recipe.m_item = spec.made.GetComponent<ItemDrop>();
            // One craft yields two baits.
            recipe.m_amount = 2;
            // Recipes are added but disabled while the LeashOnly option is on.
            recipe.m_enabled = !Plugin.LeashOnly.Value;
            recipe.m_resources = Item.Requirements(db, spec.config.recipe.Value, spec.prefab);
            recipe.m_craftingStation = Item.Station(db, spec.config.station.Value);
            recipe.m_minStationLevel = 1;
            db.m_recipes.Add(recipe);

            // The food set comes from the resolved ingredients, so editing the Ingredients config
            // also changes which creatures accept the bait. Example: the default sweet recipe
            // gives the shared names of the Raspberry, Blueberries and Honey items, so any
            // creature with one of them in its consume list eats it.
            spec.foods = new HashSet<string>(recipe.m_resources.Where(r => r.m_resItem != null)
                .Select(r => r.m_resItem.m_itemData.m_shared.m_name));
        }
    }

    /// <summary>
    /// Registers each bait prefab with the network scene under its name hash; the hash check keeps
    /// a second call from adding it again to m_prefabs or m_namedPrefabs.
    /// </summary>
    internal static void Register(ZNetScene scene)
    {
        foreach (Spec entry in Specs)
        {
            Ensure(entry, scene.GetPrefab);
            if (entry.made == null)
            {
                continue;
            }
            int hash = entry.made.name.GetStableHashCode();
            if (!scene.m_namedPrefabs.ContainsKey(hash))
            {
                scene.m_prefabs.Add(entry.made);
                scene.m_namedPrefabs.Add(hash, entry.made);
            }
        }
    }

    /// <summary>
    /// Названия и описания приманок для локализации.
    /// </summary>
    internal static void Words(Localization localization, MethodInfo add, bool ru)
    {
        // add is a localization method reached through reflection; each spec gets two entries, its
        // name and its description, in the language chosen by ru.
        foreach (Spec spec in Specs)
        {
            // Localization keys are stored without the leading '$', so "$item_welvotra_bait_sweet"
            // becomes "item_welvotra_bait_sweet".
            add.Invoke(localization, [spec.token.Substring(1), ru ? spec.ru : spec.en]);
            // Adds the description under the same "_desc" key that Ensure writes to m_description.
            add.Invoke(localization, [spec.token.Substring(1) + "_desc", ru ? spec.descRu : spec.descEn]);
        }
    }

    // ----------------------------------------------------------------------
    // Кормление.
    // ----------------------------------------------------------------------

    internal static bool Eats(MonsterAI ai, ItemDrop.ItemData item)
    {
        // True only for a bait whose ingredient names overlap the creature's consume list; an
        // ordinary item or a creature with no consume list gives false.
        Spec spec = Bait.Of(item);
        if (spec == null || ai.m_consumeItems == null)
        {
            return false;
        }
        return ai.m_consumeItems.Any(c => c != null && spec.foods.Contains(c.m_itemData.m_shared.m_name));
    }

    /// <summary>
    /// Приманивает ли брошенный предмет зверя: приманка из его корма всегда,
    /// обычная еда из его корма - если это разрешено в конфиге.
    /// </summary>
    private static bool Lures(MonsterAI ai, ItemDrop drop)
    {
        // Returns false when there is no drop or no item data.
        if (drop == null || drop.m_itemData == null)
        {
            return false;
        }
        if (Eats(ai, drop.m_itemData))
        {
            return true;
        }
        // With OrdinaryFoodLures off, only baits pass this point; an ordinary food never lures,
        // even if the creature eats it.
        if (!Plugin.OrdinaryFoodLures.Value && Bait.Of(drop.m_itemData) == null)
        {
            return false;
        }
        // Falls back to an exact match of the item's own name in the consume list, so with the
        // option on an ordinary food lures a creature that eats that very item.
        return ai.m_consumeItems != null &&
               ai.m_consumeItems.Any(c => c != null && c.m_itemData.m_shared.m_name == drop.m_itemData.m_shared.m_name);
    }

    /// <summary>
    /// RPC name used by Feed to reach the creature's owner; the item's shared name is its only
    /// argument.
    /// </summary>
    internal const string RpcFeed = "WelvotraLeash_HandFeed";

    /// <summary>
    /// Ближайшая брошенная приманка в радиусе, до которой у зверя есть путь.
    /// </summary>
    internal static ItemDrop Farther(MonsterAI ai)
    {
        // A creature without a consume list is never lured.
        if (ai.m_consumeItems == null || ai.m_consumeItems.Count == 0)
        {
            return null;
        }
        // radius shrinks to each accepted distance, so each later drop has to be strictly closer
        // and the loop ends with the nearest.
        float radius = Plugin.BaitRadius.Value;
        ItemDrop nearest = null;
        Vector3 pos = ai.transform.position;
        // Pens.At is compared by reference, so both drop and creature have to resolve to the same
        // pen object; a null result on both sides also counts as the same.
        Pens.Pen owner = Pens.At(pos);
        foreach (ItemDrop drop in ItemDrop.s_instances)
        {
            if (drop == null)
            {
                continue;
            }
            float d = Vector3.Distance(drop.transform.position, pos);
            // Only drops carrying the thrower mark are considered, so items dropped in other ways
            // do not lure.
            if (d >= radius || !IsBait(drop) || !Bait.Lures(ai, drop))
            {
                continue;
            }
            // Приманка должна лежать в том же загоне, что и зверь.
            if (!ReferenceEquals(Pens.At(drop.transform.position), owner))
            {
                continue;
            }
            radius = d;
            nearest = drop;
        }
        // The path is checked only for the nearest drop; if that drop cannot be reached the method
        // returns null without trying the next one.
        return nearest != null && ai.HavePath(nearest.transform.position) ? nearest : null;
    }

    /// <summary>
    /// ZDO key on a dropped item that holds the thrower's player ID; a non-zero value marks it as
    /// thrown bait.
    /// </summary>
    internal static readonly int KBait = "welvotra_leash_bait".GetStableHashCode();
    /// <summary>
    /// ZDO key on a creature that holds the network time, in seconds, until which it stays calm; 0
    /// or a past time means not calm.
    /// </summary>
    internal static readonly int KCalm = "welvotra_leash_calm".GetStableHashCode();

    /// <summary>
    /// Calm while the stored deadline is later than the current network time; no view, an invalid
    /// view or no ZNet gives false.
    /// </summary>
    internal static bool Calm(Character c)
    {
        ZNetView nview = c != null ? c.GetComponent<ZNetView>() : null;
        return nview != null && nview.IsValid() && ZNet.instance != null &&
               nview.GetZDO().GetFloat(KCalm, 0f) > ZNet.instance.GetTimeSeconds();
    }

    /// <summary>
    /// Remaining calm seconds, never below zero. Example: a stored 130 with a current time of 100
    /// gives 30; a stored 90 gives 0.
    /// </summary>
    internal static float CalmLeft(Character c)
    {
        ZNetView nview = c != null ? c.GetComponent<ZNetView>() : null;
        if (nview == null || !nview.IsValid() || ZNet.instance == null)
        {
            return 0f;
        }
        // The deadline is stored as a float, so it loses precision once network time grows large.
        return Mathf.Max(0f, (float)(nview.GetZDO().GetFloat(KCalm, 0f) - ZNet.instance.GetTimeSeconds()));
    }

    /// <summary>
    /// Reused point buffer for Preview's arc, cleared each call so the line is built without new
    /// allocations.
    /// </summary>
    private static readonly List<Vector3> path = new();

    /// <summary>
    /// Runs when a creature eats a dropped item; for a bait, and only on the creature's owner, it
    /// sets a fresh calm deadline that replaces any earlier one.
    /// </summary>
    internal static void Ate(Tameable tame, ItemDrop item)
    {
        if (item == null || Bait.Of(item.m_itemData) == null)
        {
            return;
        }

        Character c = tame.GetComponent<Character>();
        ZNetView nview = tame.GetComponent<ZNetView>();
        // Only the ZDO owner writes the calm key; creatures that are already tamed are skipped.
        if (c == null || nview == null || !nview.IsOwner() || c.IsTamed())
        {
            return;
        }
        if (c.IsBoss() && !Plugin.CalmBosses.Value)
        {
            return;
        }
        if (c.GetMaxHealth() > Plugin.CalmMaxHealth.Value)
        {
            return;
        }
        // Зверь в ловушке не успокаивается, пока он не на поводке.
        if (Plugin.On(Plugin.Fear) && Taming.Trapped(c) && !(c.GetComponent<Link>()?.Leashed ?? false))
        {
            return;
        }

        // Example: CalmSeconds 60 with a CalmFactor of 1.5 sets the deadline 90 seconds after the
        // current network time.
        double seconds = Plugin.CalmSeconds.Value * Traits.CalmFactor(c);
        nview.GetZDO().Set(Bait.KCalm, (float)(ZNet.instance.GetTimeSeconds() + seconds));
        // Same gain that ExtendCalm applies after a hand feeding.
        Husbandry.Gain(c.transform.position, 2f);
        BaseAI ai = c.GetComponent<BaseAI>();
        if (ai != null)
        {
            // Clears the alerted state so the calmed creature stops reacting as if alerted right
            // away.
            ai.SetAlerted(false);
        }

        Plugin.Debug($"calm: {c.m_name} for {Plugin.CalmSeconds.Value} s");
    }

    /// <summary>Кого вообще можно успокоить.</summary>
    private static bool Calmable(Character c)
    {
        // Same boss and health limits as Ate, shared by FeedTarget and ExtendCalm.
        return c != null && (!c.IsBoss() || Plugin.CalmBosses.Value) && c.GetMaxHealth() <= Plugin.CalmMaxHealth.Value;
    }

    /// <summary>Зверь перед игроком, которого можно покормить с руки этой приманкой.</summary>
    internal static Link FeedTarget(Player player, ItemDrop.ItemData bait)
    {
        // Needs a bait in hand and a hovered creature; without either, c stays null and null is
        // returned.
        Spec spec = Bait.Of(bait);
        Character c = player == null || spec == null ? null : player.GetHoverCreature();
        if (c == null || c.IsDead() || c.IsTamed() || !Calmable(c))
        {
            return null;
        }
        Link link = c.GetComponent<Link>();
        if (link == null || link.tame == null || link.nview == null || !link.nview.IsValid())
        {
            return null;
        }
        // Reach is the creature's Body value plus 2.5 m; for example a Body of 1 allows feeding up
        // to 3.5 m away.
        if (Vector3.Distance(player.transform.position, c.transform.position) > link.Body + 2.5f)
        {
            return null;
        }
        // Accepted only when at least one of the creature's foods is an ingredient of this bait.
        List<ItemDrop> foods = Taming.FoodsOf(link);
        return foods != null && foods.Any(f => f != null && spec.foods.Contains(f.m_itemData.m_shared.m_name)) ? link : null;
    }

    /// <summary>Кормит зверя с руки: забирает одну приманку и шлёт RPC владельцу зверя.</summary>
    internal static void Feed(Player player, ItemDrop.ItemData bait, Link link)
    {
        // Sends nothing if the item is no longer in the inventory.
        Inventory inv = player.GetInventory();
        if (!inv.ContainsItem(bait))
        {
            return;
        }
        // The name is read before removal because RemoveItem can take away the last one.
        string name = bait.m_shared.m_name;
        inv.RemoveItem(bait, 1);
        // The calm change happens on the owner through Fed; the soothe effect and message below
        // are local to the feeding player.
        link.nview.InvokeRPC(RpcFeed, name);
        link.tame.m_sootheEffect.Create(link.character.GetCenterPoint(), Quaternion.identity);
        player.Message(MessageHud.MessageType.TopLeft, Plugin.T(Leash.Name(link) + " ест с руки", Leash.Name(link) + " eats from your hand"));
    }

    /// <summary>
    /// У владельца зверя: кормление с руки засчитывается и продлевает успокоение.
    /// </summary>
    internal static void Fed(Link link, string itemName)
    {
        // Runs on every client that gets the RPC, but only the owner acts; the others return here.
        if (link == null || !link.Owner || link.character == null || link.tame == null || ZNet.instance == null)
        {
            return;
        }
        // Accepts only bait tokens, so an RPC carrying another item name is ignored.
        if (!Specs.Any(s => s.token == itemName))
        {
            return;
        }
        // Passing null tells the Tameable that an item was consumed without a dropped object
        // behind it.
        link.tame.OnConsumedItem(null);
        Traits.Meal(link, Traits.Item(itemName));

        // Hand feeding extends the current calm, while Ate overwrites it.
        ExtendCalm(link);
    }

    /// <summary>Продлевает успокоение от остатка, но не дальше потолка CalmCapTimes.</summary>
    internal static void ExtendCalm(Link link)
    {
        // Expects a link whose character and view are set; Fed checks these before calling.
        Character c = link.character;
        if (c.IsTamed() || !Calmable(c))
        {
            return;
        }
        // The same trap rule as in Ate, read from the link's own Leashed flag.
        if (Plugin.On(Plugin.Fear) && Taming.Trapped(c) && !link.Leashed)
        {
            return;
        }
        ZDO zdo = link.nview.GetZDO();
        double now = ZNet.instance.GetTimeSeconds();
        double period = Plugin.CalmSeconds.Value * Traits.CalmFactor(c);
        // CalmUntil gets the current time, the stored deadline, one calm period and a cap of
        // CalmCapTimes periods.
        double until = LeashMath.CalmUntil(now, zdo.GetFloat(KCalm, 0f), period, period * Plugin.CalmCapTimes.Value);
        zdo.Set(KCalm, (float)until);

        Husbandry.Gain(c.transform.position, 2f);

        // The null check lets this run for links that have no AI.
        link.ai?.SetAlerted(false);
        Plugin.Debug($"hand fed: {c.m_name}, calm {until - now:0} s");
    }

    /// <summary>Снимает успокоение сразу.</summary>
    internal static void Disturbed(Character c)
    {
        // Only the owner clears calm, and only when the creature is calm at the moment, so an
        // uncalm creature causes no ZDO write.
        ZNetView nview = c != null ? c.GetComponent<ZNetView>() : null;
        if (nview == null || !nview.IsValid() || !nview.IsOwner() || !Calm(c))
        {
            return;
        }
        // Setting 0 puts the deadline in the past, so Calm returns false and CalmLeft returns 0.
        nview.GetZDO().Set(Bait.KCalm, 0f);
    }

    // ----------------------------------------------------------------------
    // Бросок приманки с руки.
    // ----------------------------------------------------------------------

    internal static bool Held => held;

    /// <summary>
    /// True from a press of the bait key until the throw in Keys or a Reset.
    /// </summary>
    private static bool held;
    /// <summary>
    /// Index into the Foods list; it keeps its value between frames and is wrapped into range on
    /// each use.
    /// </summary>
    private static int choice;
    /// <summary>
    /// One shared line renderer, created on first Preview and hidden or shown after that.
    /// </summary>
    private static LineRenderer arc;
    private static Material lineMaterial;
    /// <summary>
    /// Original text of each key-hint label changed by Label, kept so KeyHintsLook can put it back.
    /// </summary>
    private static readonly Dictionary<TMPro.TMP_Text, string> hintWords = new();

    /// <summary>
    /// Что игрок может бросить: сначала приманки, затем обычная еда.
    /// </summary>
    private static List<ItemDrop.ItemData> Foods(Player player)
    {
        // Baits go to the front of the list, then consumables or items with food value; the
        // GroupBy keeps the first item of each name, so a food split over several slots appears
        // once and the order stays the same.
        List<ItemDrop.ItemData> all = player.GetInventory().GetAllItems();
        List<ItemDrop.ItemData> list = all.Where(i => Bait.Of(i) != null).ToList();
        list.AddRange(all.Where(i => Bait.Of(i) == null &&
            (i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable || i.m_shared.m_food > 0f)));
        return list.GroupBy(i => i.m_shared.m_name).Select(g => g.First()).ToList();
    }

    /// <summary>
    /// Ends both throw modes and hides the arc.
    /// </summary>
    internal static void Reset()
    {
        held = false;
        aiming = false;
        Hide();
    }
    internal static bool Aiming => aiming;

    /// <summary>
    /// Returns the right-hand item only when it is a bait.
    /// </summary>
    internal static ItemDrop.ItemData InHand(Player player)
    {
        ItemDrop.ItemData item = player != null ? player.GetRightItem() : null;
        return item == null || Bait.Of(item) == null ? null : item;
    }

    private static bool Secondary => ZInput.GetButton("SecondaryAttack") || ZInput.GetButton("JoySecondaryAttack");

    private static bool PrimaryDown => ZInput.GetButtonDown("Attack") || ZInput.GetButtonDown("JoyAttack");
    private static bool UseDown => ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyUse");
    private static bool aiming;

    /// <summary>
    /// Runs each frame for the bait in hand: holding secondary attack draws the arc, releasing it
    /// throws, and a primary or Use press feeds a creature in reach or, for primary alone, sets the
    /// bait down.
    /// </summary>
    internal static string Hand(Player player)
    {
        ItemDrop.ItemData item = InHand(player);
        // Place mode, a radial menu or no bait in hand cancels any aim in progress without
        // throwing.
        if (item == null || player.InPlaceMode() || Hud.InRadial())
        {
            if (aiming)
            {
                aiming = false;
                Hide();
            }
            return null;
        }

        // Aim is computed before the button checks so preview and throw use the same start and
        // velocity.
        Aim(player, out Vector3 from, out Vector3 velocity);
        if (Secondary)
        {
            aiming = true;
            Preview(from, velocity);
            return null;
        }
        // Reaching this point with aiming still set means the secondary button was let go on this
        // frame, so the bait is thrown.
        if (aiming)
        {
            aiming = false;
            Hide();
            Throw(player, item, from, velocity);
            return null;
        }
        if (PrimaryDown || UseDown)
        {
            Link target = FeedTarget(player, item);
            if (target != null)
            {
                Feed(player, item, target);
                return null;
            }
            // A Use press with no creature in reach does nothing; only primary sets the bait down.
            if (PrimaryDown)
            {
                Place(player, item);
            }
        }
        return null;
    }

    /// <summary>Кладёт приманку на землю перед игроком.</summary>
    private static void Place(Player player, ItemDrop.ItemData item)
    {
        // Projects the facing onto the plane at right angles to up, so the spot lies level 1.2 m
        // ahead and 0.6 m up.
        Vector3 up = Planet.Up(player.transform.position);
        Vector3 ahead = player.transform.forward - up * Vector3.Dot(player.transform.forward, up);
        Vector3 spot = player.transform.position + ahead.normalized * 1.2f + up * 0.6f;
        // If the ground under the spot is less than 0.35 m below it, the spot is raised to 0.35 m
        // above the ground; for example ground 0.2 m below moves the spot up by 0.15 m.
        if (Planet.Ground(spot, out Vector3 ground) && Vector3.Dot(spot - ground, up) < 0.35f)
        {
            spot = ground + up * 0.35f;
        }
        // A zero velocity lets the bait fall straight down from the spot.
        Throw(player, item, spot, Vector3.zero);
    }

    /// <summary>У своего игрока с приманкой в руке обычная атака не идёт.</summary>
    internal static bool BlocksAttack(Humanoid who)
    {
        // True only for the local player, so other players' attacks are not affected.
        return who is Player p && p == Player.m_localPlayer && InHand(p) != null;
    }

    /// <summary>
    /// Подсказки клавиш при приманке в руке; иначе возвращает прежний текст.
    /// </summary>
    internal static void KeyHintsLook(KeyHints hints)
    {
        // The labels are replaced only while combat hints are visible and a bait is in hand; in
        // any other case the stored originals are put back once and the store is emptied.
        Player player = Player.m_localPlayer;
        if (player != null && hints.m_combatHints != null && hints.m_combatHints.activeSelf && InHand(player) != null)
        {
            hints.m_bowDrawGP.SetActive(false);
            hints.m_bowDrawKB.SetActive(false);
            GameObject[] down = { hints.m_primaryAttackGP, hints.m_primaryAttackKB };
            foreach (GameObject row in down)
            {
                // The set-down hint is hidden during aiming, because primary does not act while
                // the arc is shown.
                row.SetActive(!aiming);
                Label(row, Plugin.T("Положить перед собой", "Set down in front"));
            }
            GameObject[] secondary = { hints.m_secondaryAttackGP, hints.m_secondaryAttackKB };
            foreach (GameObject row in secondary)
            {
                row.SetActive(true);
                Label(row, aiming ? Plugin.T("Отпустить: бросить", "Release to throw") : Plugin.T("Держать: бросить по дуге", "Hold to throw along the arc"));
            }
            return;
        }
        if (hintWords.Count == 0)
        {
            return;
        }
        foreach (KeyValuePair<TMPro.TMP_Text, string> hint in hintWords)
        {
            if (hint.Key != null)
            {
                hint.Key.text = hint.Value;
            }
        }
        hintWords.Clear();
    }

    /// <summary>
    /// Changes the text of the row's direct child label; deeper text elements are skipped.
    /// </summary>
    private static void Label(GameObject row, string words)
    {
        if (row == null)
        {
            return;
        }
        TMPro.TMP_Text text = row.GetComponentsInChildren<TMPro.TMP_Text>(true)
            .FirstOrDefault(t => t.transform.parent == row.transform);
        if (text == null)
        {
            return;
        }
        // Исходный текст запоминается при первой замене, чтобы потом его вернуть.
        if (!hintWords.ContainsKey(text))
        {
            hintWords[text] = text.text;
        }
        if (text.text != words)
        {
            text.text = words;
        }
    }

    /// <summary>
    /// Runs the key-driven throw mode: pressing BaitKey starts it, the wheel picks any bait or
    /// food, and letting the key go throws the choice; it returns the status line while the key is
    /// held and null otherwise.
    /// </summary>
    internal static string Keys(Player player)
    {
        KeyCode key = Plugin.BaitKey.Value;
        // KeyCode.None turns the whole mode off.
        if (key == KeyCode.None)
        {
            return null;
        }
        if (ZInput.GetKeyDown(key, false))
        {
            held = true;
        }
        if (!held)
        {
            return null;
        }

        // The list is rebuilt each frame, so items used up while the key is held leave the choice
        // at once.
        List<ItemDrop.ItemData> list = Foods(player);
        if (list.Count == 0)
        {
            held = false;
            Hide();
            player.Message(MessageHud.MessageType.Center, Plugin.T("Нечего бросить: нужна еда или приманка", "Nothing to throw: you need food or bait"));
            return null;
        }

        // Commands.Reading is set only for the scroll read.
        Commands.Reading = true;
        float scroll = ZInput.GetMouseScrollWheel();
        Commands.Reading = false;
        if (Mathf.Abs(scroll) > 0.01f)
        {
            // Scrolling up moves to the previous entry and scrolling down to the next.
            choice += scroll > 0f ? -1 : 1;
        }
        // A double modulo keeps the index in range even when it is negative; for example choice -1
        // with 3 items gives (-1 + 3) % 3 = 2.
        choice = (choice % list.Count + list.Count) % list.Count;
        ItemDrop.ItemData food = list[choice];

        Aim(player, out Vector3 from, out Vector3 velocity);
        Preview(from, velocity);

        // The !GetKey check also throws if the release happened on a frame that was not seen.
        if (ZInput.GetKeyUp(key, false) || !ZInput.GetKey(key, false))
        {
            held = false;
            Hide();
            Throw(player, food, from, velocity);
            return null;
        }

        // Example line: "Bait: ‹ name › — calms (wheel to pick, release to throw)", where the
        // middle part says whether the item calms or only lures.
        string name = Localization.instance.Localize(food.m_shared.m_name);
        string kind = Bait.Of(food) != null ? Plugin.T(" — успокаивает", " — calms") : Plugin.T(" — только приманивает", " — lures only");
        return Plugin.T("Приманка: ", "Bait: ") + "<color=yellow>‹ " + name + " ›</color>" + kind + Plugin.T(" (колесо — выбор, отпустить — бросить)", " (wheel to pick, release to throw)");
    }

    // ----------------------------------------------------------------------
    // Прицел, дуга и бросок.
    // ----------------------------------------------------------------------

    private static void Aim(Player player, out Vector3 from, out Vector3 velocity)
    {
        // Falls back to the player's transform when there is no game camera.
        Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : player.transform;
        Vector3 up = Planet.Up(player.transform.position);
        VisEquipment vis = player.GetComponent<VisEquipment>();
        // Starts at the right hand if the visual has one, else 1.4 m above the player along up.
        from = vis != null && vis.m_rightHand != null
            ? vis.m_rightHand.position
            : player.transform.position + up * 1.4f;

        // Tilts the camera direction toward up by 0.3 before normalizing, so the throw leaves
        // slightly above the line of view.
        Vector3 dir = (cam.forward + up * 0.3f).normalized;
        velocity = dir * Plugin.BaitSpeed.Value;
    }

    /// <summary>
    /// Draws the predicted flight as a line that stops at the first surface hit, with a ring of
    /// radius 0.35 where it lands.
    /// </summary>
    private static void Preview(Vector3 from, Vector3 velocity)
    {
        if (arc == null)
        {
            GameObject go = new("WelvotraLeashBaitArc");
            UnityEngine.Object.DontDestroyOnLoad(go);
            arc = go.AddComponent<LineRenderer>();
            if (lineMaterial == null)
            {
                lineMaterial = new Material(Shader.Find("Sprites/Default"));
            }
            arc.sharedMaterial = lineMaterial;
            arc.startWidth = 0.04f;
            arc.endWidth = 0.02f;
            arc.startColor = new Color(1f, 0.85f, 0.3f, 0.9f);
            arc.endColor = new Color(1f, 0.6f, 0.2f, 0.6f);
            arc.numCapVertices = 2;
            arc.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        path.Clear();

        // Дуга до первого касания; на месте падения рисуется кружок.
        Vector3 up = Planet.Up(from);
        // LeashMath.Ballistic gets start, velocity and up in its own vector type plus the gravity
        // magnitude, a sample spacing of 0.04 and a count of 80.
        V3[] samples = LeashMath.Ballistic(Planet.ToV(from), Planet.ToV(velocity), Planet.ToV(up), Physics.gravity.magnitude, 0.04, 80);
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle", "Water");
        Vector3 previous = from;
        path.Add(from);
        Vector3? hit = null;
        // Each step casts a ray from the last point to the next one; the first hit ends the arc at
        // the hit point, and with no hit the arc ends at the last sample.
        for (int i = 1; i < samples.Length; i++)
        {
            Vector3 point = Planet.ToU(samples[i]);
            Vector3 delta = point - previous;
            // Steps of near-zero length are skipped because they give no ray direction.
            if (delta.sqrMagnitude > 1e-6f && Physics.Raycast(previous, delta.normalized, out RaycastHit hitInfo, delta.magnitude, mask, QueryTriggerInteraction.Ignore))
            {
                path.Add(hitInfo.point);
                hit = hitInfo.point;
                break;
            }
            path.Add(point);
            previous = point;
        }

        if (hit != null)
        {
            Vector3 surface = hit.Value + up * 0.05f;
            // Any vector at right angles to up serves as the ring's first axis; forward is
            // replaced by right when up is almost parallel to it and the cross product nearly
            // vanishes.
            Vector3 ahead = Vector3.Cross(up, Vector3.forward);
            if (ahead.sqrMagnitude < 0.01f)
            {
                ahead = Vector3.Cross(up, Vector3.right);
            }
            ahead.Normalize();
            Vector3 side = Vector3.Cross(up, ahead);
            // Thirteen points from 0 to 2π, so the last one matches the first and closes the ring.
            for (int i = 0; i <= 12; i++)
            {
                float a = i * Mathf.PI * 2f / 12f;
                path.Add(surface + (ahead * Mathf.Cos(a) + side * Mathf.Sin(a)) * 0.35f);
            }
        }

        arc.positionCount = path.Count;
        for (int i = 0; i < path.Count; i++)
        {
            arc.SetPosition(i, path[i]);
        }
        arc.enabled = true;
    }

    private static void Hide()
    {
        if (arc != null)
        {
            arc.enabled = false;
        }
    }

    /// <summary>
    /// Drops one unit of food at from with the given velocity, marks it as thrown bait and prompts
    /// owned creatures nearby to search for food; nothing happens if the item is no longer in the
    /// inventory.
    /// </summary>
    private static void Throw(Player player, ItemDrop.ItemData food, Vector3 from, Vector3 velocity)
    {
        Inventory inv = player.GetInventory();
        if (!inv.ContainsItem(food))
        {
            return;
        }

        // The drop is made before the removal, so the item data still exists for DropItem.
        ItemDrop dropped = ItemDrop.DropItem(food, 1, from, Quaternion.identity);
        inv.RemoveItem(food, 1);
        if (dropped == null)
        {
            return;
        }

        // Брошенная приманка не подбирается автоматически и помечена бросившим игроком.
        dropped.m_autoPickup = false;
        ZNetView nview = dropped.GetComponent<ZNetView>();
        if (nview != null && nview.IsValid())
        {
            // The thrower's ID is what IsBait checks, so only drops marked here can lure through
            // Farther.
            nview.GetZDO().Set(KBait, player.GetPlayerID());
        }

        Rigidbody body = dropped.GetComponent<Rigidbody>();
        if (body != null)
        {
            body.linearVelocity = velocity;
            body.angularVelocity = UnityEngine.Random.insideUnitSphere * 2f;
            // Landing is added only when the drop has a rigidbody that was set moving.
            dropped.gameObject.AddComponent<Landing>();
        }

        // Звери рядом, которыми владеет этот клиент, скоро ищут корм заново.
        foreach (Link link in Link.All)
        {
            // Only links owned by this client are changed, within BaitRadius plus 20 m of the
            // throw point.
            if (link != null && link.monster != null && link.Owner && Vector3.Distance(link.transform.position, from) < Plugin.BaitRadius.Value + 20)
            {
                // Raises the search timer to no less than 1.5 s below the search interval, and
                // never lowers a higher value.
                link.monster.m_consumeSearchTimer = Mathf.Max(link.monster.m_consumeSearchTimer, link.monster.m_consumeSearchInterval - 1.5f);
            }
        }

        Plugin.Debug($"bait thrown: {food.m_shared.m_name}");
    }

    /// <summary>
    /// Помеченная приманка не подбирается автоматически.
    /// </summary>
    internal static void Marked(ItemDrop drop)
    {
        // m_autoPickup lives only on the local object while the mark is in the ZDO, so this puts
        // the flag back on any instance of a marked drop.
        if (IsBait(drop))
        {
            drop.m_autoPickup = false;
        }
    }

    /// <summary>
    /// Брошена ли вещь как приманка (есть метка бросившего игрока).
    /// </summary>
    private static bool IsBait(ItemDrop drop)
    {
        ZNetView nview = drop != null ? drop.GetComponent<ZNetView>() : null;
        // The mark is the thrower's player ID, so any non-zero value counts as thrown bait.
        return nview != null && nview.IsValid() && nview.GetZDO().GetLong(Bait.KBait, 0L) != 0L;
    }
}
