/*
 * Builds the leash items at runtime by cloning a base game item for each entry in a fixed spec
 * table. It registers the clones in both the object database and the network scene. Ensure caches
 * each clone on its spec, so whichever Register call runs first builds it and the other reuses it.
 * Recipes are rebuilt from config text on every database registration, and localized words are
 * added through reflection. A carried leash is tied to a creature by an id string in the item's
 * custom data, which Free checks against live links and the creature's world record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Leash;

internal static class Item
{
    /// <summary>
    /// Custom-data key whose value is the id of the creature an item holds, in the format produced
    /// by Id; read by Tag and written by SetTag.
    /// </summary>
    internal const string TagKey = "welvotra_leash_on";

    /// <summary>
    /// One entry per item kind: prefab name, localization token, base item to clone and an optional
    /// fallback, texts in two languages, and the two icon colors.
    /// </summary>
    internal sealed class Spec
    {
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
        /// Null until Ensure succeeds; after that, Prefab, both Register methods and AddRecipe read
        /// the clone from here.
        /// </summary>
        internal GameObject made;
    }

    /// <summary>
    /// Of(Kind) indexes this array by the enum's integer value, so the entry order has to follow
    /// the values of Kind.
    /// </summary>
    internal static readonly Spec[] Specs =
    {
        new()
        {
            kind = Kind.Rope, prefab = "WelvotraLeash", token = "$item_welvotra_leash",
            baseItem = "LeatherScraps",
            ru = "Поводок-верёвка", en = "Rope leash",
            descRu = "Кожаная верёвка для прирученного зверя. Наведи на зверя и нажми клавишу поводка: он пойдёт рядом и будет драться, но не дальше верёвки. Сильного зверя не удержит.",
            descEn = "A leather rope for a tamed creature. Look at it and press the leash key: it walks beside you and fights, never farther than the rope. Too weak for a strong one.",
            dark = new Color(0.3f, 0.18f, 0.09f), light = new Color(0.66f, 0.45f, 0.25f),
        },
        new()
        {
            kind = Kind.Strap, prefab = "WelvotraLeashStrap", token = "$item_welvotra_leash_strap",
            baseItem = "TrollHide", fallback = "LeatherScraps",
            ru = "Ремень из шкуры тролля", en = "Troll-hide strap",
            descRu = "Толстый ремень: длиннее и крепче верёвки, держит кабана, волка и локса.",
            descEn = "A thick strap: longer and stronger than the rope, holds boars, wolves and lox.",
            dark = new Color(0.16f, 0.2f, 0.26f), light = new Color(0.42f, 0.5f, 0.6f),
        },
        new()
        {
            kind = Kind.Chain, prefab = "WelvotraLeashChain", token = "$item_welvotra_leash_chain",
            baseItem = "Chain", fallback = "Iron",
            ru = "Цепь", en = "Chain leash",
            descRu = "Железная цепь для опасных существ: троллей и всех, кого не удержать ремнём.",
            descEn = "An iron chain for dangerous creatures: trolls and anything a strap cannot hold.",
            dark = new Color(0.22f, 0.23f, 0.25f), light = new Color(0.7f, 0.72f, 0.76f),
        },
        new()
        {
            kind = Kind.Lasso, prefab = "WelvotraLasso", token = "$item_welvotra_lasso",
            baseItem = "LeatherScraps",
            ru = "Лассо", en = "Lasso",
            descRu = "Петля для дикого зверя. Прицелься и нажми клавишу поводка: пойманный рвётся, и верёвка может лопнуть. Доведи его домой и приручи.",
            descEn = "A noose for a wild creature. Aim and press the leash key: the catch struggles and the rope may snap. Lead it home and tame it.",
            dark = new Color(0.36f, 0.26f, 0.12f), light = new Color(0.78f, 0.62f, 0.36f),
        },
    };

    internal static Spec Of(Kind kind) => Specs[(int)kind];

    /// <summary>
    /// Matches the item's shared name against each token. Null items, items without shared data and
    /// ordinary game items all give null, which is what Is relies on.
    /// </summary>
    internal static Spec Of(ItemDrop.ItemData item) =>
        item?.m_shared == null ? null : Specs.FirstOrDefault(s => s.token == item.m_shared.m_name);

    internal static bool Is(ItemDrop.ItemData item) => Of(item) != null;

    /// <summary>
    /// The first spec's clone, the rope leash; null until it has been built.
    /// </summary>
    internal static GameObject Prefab => Specs[0].made;

    /// <summary>Make one item prefab by cloning its base item.</summary>
    private static GameObject Ensure(Spec spec, Func<string, GameObject> find)
    {
        if (spec.made != null) return spec.made;
        // A missing base item falls back to the spec's fallback; a spec without a fallback gives
        // up and returns null.
        var baseObj = find(spec.baseItem) ?? (spec.fallback == null ? null : find(spec.fallback));
        if (baseObj == null || baseObj.GetComponent<ItemDrop>() == null) return null;

        // The clones are parented under one inactive object so they stay inactive in the scene.
        // DontDestroyOnLoad keeps them across scene loads.
        if (holder == null)
        {
            holder = new GameObject("WelvotraLeashPrefabs");
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);
        }

        var made = UnityEngine.Object.Instantiate(baseObj, holder.transform);
        made.name = spec.prefab;

        var drop = made.GetComponent<ItemDrop>();
        // MemberwiseClone is protected, so it is invoked through reflection to make a shallow
        // copy. The edits below then change only the new item, not the base item. Arrays inside
        // are still shared, which is why m_icons gets a new array instead of being edited.
        var shared =
            (ItemDrop.ItemData.SharedData)AccessTools.Method(typeof(object), "MemberwiseClone")
                .Invoke(drop.m_itemData.m_shared, null);
        drop.m_itemData.m_shared = shared;
        // Points the drop prefab at the clone, so a dropped item spawns as the leash and not as
        // the base item.
        drop.m_itemData.m_dropPrefab = made;

        shared.m_name = spec.token;
        // The description token is the name token plus "_desc", the same key Words registers.
        shared.m_description = spec.token + "_desc";
        shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
        shared.m_maxStackSize = 1;
        shared.m_maxQuality = 1;
        // The chain weighs 3; every other kind weighs 0.5.
        shared.m_weight = spec.kind == Kind.Chain ? 3f : 0.5f;
        shared.m_teleportable = true;
        shared.m_value = 0;
        shared.m_useDurability = true;
        shared.m_canBeReparied = true;
        shared.m_maxDurability = Plugin.Durability(spec.kind);
        shared.m_durabilityPerLevel = 0f;
        shared.m_durabilityDrain = 0f;
        // Uses the art sprite when Art supplies one; otherwise an icon is drawn in code.
        shared.m_icons = new[] { Art.Sprite(Art.IconOf(spec.kind)) ?? Icon(spec) };

        // The template instance starts at full durability.
        drop.m_itemData.m_durability = shared.m_maxDurability;
        spec.made = made;
        Plugin.Log($"{spec.prefab} made from {baseObj.name}");
        return made;
    }

    private static GameObject holder;

    internal static void Register(ObjectDB db)
    {
        try
        {
            // Without items there is nothing to clone from, so an empty database is skipped.
            if (db == null || db.m_items == null || db.m_items.Count == 0) return;
            bool added = false;
            foreach (var spec in Specs)
            {
                // The Contains check lets repeated calls leave the item list without duplicates.
                if (Ensure(spec, n => db.GetItemPrefab(n)) == null)
                    Plugin.Warn($"no {spec.baseItem}: {spec.prefab} not added");
                else if (!db.m_items.Contains(spec.made))
                {
                    db.m_items.Add(spec.made);
                    added = true;
                }
            }

            // Refreshes the database's lookup tables only when a new item was actually added.
            if (added) db.UpdateRegisters();

            // Recipes are added after the items are registered, and only for specs whose clone
            // exists.
            foreach (var spec in Specs)
                if (spec.made != null) AddRecipe(db, spec);
            Feeder.AddToHammer(db);
            Bait.Register(db);
            Riding.Register(db);
        }
        catch (Exception ex) { Plugin.Warn("ObjectDB: " + ex); }
    }

    internal static void Register(ZNetScene scene)
    {
        try
        {
            if (scene == null) return;
            foreach (var spec in Specs)
            {
                if (Ensure(spec, n => scene.GetPrefab(n)) == null) continue;
                // The scene keys named prefabs by the stable hash of the name. Checking first
                // avoids a duplicate-key exception from Dictionary.Add on a second call.
                var hash = spec.made.name.GetStableHashCode();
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
        catch (Exception ex) { Plugin.Warn("ZNetScene: " + ex); }
    }

    private static void AddRecipe(ObjectDB db, Spec spec)
    {
        var name = "Recipe_" + spec.prefab;
        // Drops any earlier recipe with the same name, so each call replaces the recipe and the
        // current config values apply.
        db.m_recipes.RemoveAll(r => r != null && r.name == name);

        var recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = name;
        recipe.m_item = spec.made.GetComponent<ItemDrop>();
        recipe.m_amount = 1;
        recipe.m_enabled = true;
        recipe.m_resources = Requirements(db, Plugin.RecipeOf(spec.kind).Value, spec.prefab);
        recipe.m_craftingStation = Station(db, Plugin.StationOf(spec.kind).Value);
        // A null station, meaning no station was found, leaves the item craftable by hand.
        recipe.m_repairStation = recipe.m_craftingStation;
        // The minimum station level is at least 1 even when the config gives 0 or a negative
        // number.
        recipe.m_minStationLevel = Math.Max(1, Plugin.LevelOf(spec.kind).Value);
        db.m_recipes.Add(recipe);
    }

    /// <summary>
    /// Parses text into item names and amounts. Parse failures and names the database doesn't know
    /// are collected in bad and reported in a single warning.
    /// </summary>
    internal static Piece.Requirement[] Requirements(ObjectDB db, string text, string what)
    {
        var bad = new List<string>();
        var list = new List<Piece.Requirement>();
        foreach (var item in LeashMath.ParseRecipe(text, bad))
        {
            var drop = db.GetItemPrefab(item.Key)?.GetComponent<ItemDrop>();
            if (drop == null) { bad.Add(item.Key); continue; }
            list.Add(new Piece.Requirement { m_resItem = drop, m_amount = item.Value, m_recover = true });
        }

        if (bad.Count > 0) Plugin.Warn($"{what} recipe: skipped {string.Join(", ", bad)}");
        // If nothing usable remains, falls back to 4 leather scraps so a recipe never needs
        // nothing. For example, text naming only an unknown item gives 4 LeatherScraps.
        if (list.Count == 0)
            list.Add(new Piece.Requirement
                { m_resItem = db.GetItemPrefab("LeatherScraps").GetComponent<ItemDrop>(), m_amount = 4, m_recover = true });
        return list.ToArray();
    }

    internal static CraftingStation Station(ObjectDB db, string name)
    {
        // An empty or whitespace name means no station at all.
        if (string.IsNullOrWhiteSpace(name)) return null;
        name = name.Trim();
        // From the scene's prefabs, any recipe in the database, or any loaded station.
        var station = ZNetScene.instance?.GetPrefab(name)?.GetComponent<CraftingStation>();
        if (station == null)
            station = db.m_recipes.Select(r => r?.m_craftingStation)
                .FirstOrDefault(s => s != null && s.name == name);
        if (station == null)
            station = Resources.FindObjectsOfTypeAll<CraftingStation>().FirstOrDefault(s => s.name == name);
        if (station == null) Plugin.Warn($"no crafting station {name}: crafted by hand");
        return station;
    }

    /// <summary>
    /// Draws a 128×128 icon from rings in the spec's two colors. The pixel array starts fully
    /// transparent, so only ring pixels show.
    /// </summary>
    private static Sprite Icon(Spec spec)
    {
        var tex = new Texture2D(128, 128, TextureFormat.RGBA32, false);
        var px = new Color[128 * 128];
        // Each call scans every pixel and paints those lying within thick of the circle with the
        // given center and radius.
        void Ring(float cx, float cy, float radius, float thick, float twist)
        {
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    float dx = x - cx, dy = y - cy;
                    var r = Mathf.Abs(Mathf.Sqrt(dx * dx + dy * dy) - radius);
                    if (r > thick) continue;
                    // shade is 1 on the circle line and falls to 0 at the band edge.
                    float shade = 1f - r / thick;
                    // twist sets how many stripe cycles wind around the ring. A twist of 0 removes
                    // the variation by angle and leaves only the variation across the band.
                    var k = 0.5f + 0.5f * Mathf.Sin(Mathf.Atan2(dy, dx) * twist + r * 0.9f);
                    var c = Color.Lerp(spec.dark, spec.light, shade * 0.7f + k * 0.3f);
                    // Opacity ramps from 0 at the band edge to full about two thirds of a pixel
                    // inside it, which softens the rim.
                    float edge = Mathf.Clamp01((thick - r) * 1.5f);
                    int i = y * 128 + x;
                    // Blends onto what is already there, so later rings paint over earlier ones.
                    px[i] = Color.Lerp(px[i], new Color(c.r, c.g, c.b, 1f), edge);
                }
        }

        switch (spec.kind)
        {
            case Kind.Chain:
                // Eight links of radius 11 sit every 45° on a circle of radius 38 around the
                // center. For example, i = 2 gives a = π/2 and a center of (64, 102).
                for (int i = 0; i < 8; i++)
                {
                    float a = i * Mathf.PI * 2f / 8f;
                    Ring(64 + Mathf.Cos(a) * 38f, 64 + Mathf.Sin(a) * 38f, 11f, 4f, 0f);
                }

                break;
            case Kind.Strap:
                Ring(56, 58, 36, 10, 4.0f);
                Ring(56, 58, 21, 8, 4.0f);
                Ring(98, 96, 13, 5, 4.0f);
                break;
            case Kind.Lasso:
                Ring(44, 44, 22, 6, 14.0f);
                Ring(80, 80, 40, 4, 14.0f);
                break;
            default:
                Ring(56, 58, 38, 9, 14.0f);
                Ring(56, 58, 24, 8, 14.0f);
                Ring(98, 96, 14, 6, 14.0f);
                break;
        }

        // Apply uploads the pixels. The sprite pivots on its center at 100 pixels per unit.
        tex.SetPixels(px);
        tex.Apply();
        var sp = Sprite.Create(tex, new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f), 100f);
        sp.name = spec.prefab + "Icon";
        return sp;
    }

    /// <summary>Item names and descriptions in the game's language.</summary>
    internal static void Words(Localization localization, string language)
    {
        if (localization == null) return;
        // The Russian game language gets the Russian texts; every other language gets English.
        var ru = language == "Russian";
        try
        {
            var add = AccessTools.Method(typeof(Localization), "AddWord");
            foreach (var spec in Specs)
            {
                // Substring(1) drops the leading "$" from the token, giving the key AddWord is
                // given.
                add.Invoke(localization, new object[] { spec.token.Substring(1), ru ? spec.ru : spec.en });
                add.Invoke(localization, new object[] { spec.token.Substring(1) + "_desc", ru ? spec.descRu : spec.descEn });
            }

            // The same reflected method and language flag are handed on to the other features.
            Feeder.Words(localization, add, ru);
            Tutorials.Words(localization, add, ru);
            Bait.Words(localization, add, ru);
            Riding.Words(localization, add, ru);
            Husbandry.Words(localization, add, ru);
        }
        catch (Exception ex) { Plugin.Warn("words: " + ex.Message); }
    }

    /// <summary>Each leash a player carries.</summary>
    internal static IEnumerable<ItemDrop.ItemData> All(Player player)
    {
        // Gives an empty sequence when there is no player or no inventory.
        var inv = player?.GetInventory();
        return inv == null ? Enumerable.Empty<ItemDrop.ItemData>() : inv.GetAllItems().Where(Is);
    }

    internal static string Tag(ItemDrop.ItemData item)
    {
        // Null when the item has no custom data or no tag.
        return item.m_customData != null && item.m_customData.TryGetValue(TagKey, out var id) ? id : null;
    }

    internal static void SetTag(ItemDrop.ItemData item, string id)
    {
        // Creates the dictionary on first write; a null id removes the tag.
        item.m_customData ??= new Dictionary<string, string>();
        if (id == null) item.m_customData.Remove(TagKey);
        else item.m_customData[TagKey] = id;
    }

    /// <summary>
    /// Joins the user id and the id with a colon. For example, user 5 and id 12 give "5:12", which
    /// Free parses back.
    /// </summary>
    internal static string Id(ZDOID id) => id.UserID + ":" + id.ID;

    /// <summary>The leash held on a given creature, if a player carries one.</summary>
    internal static ItemDrop.ItemData Holding(Player player, ZDOID creature)
    {
        var id = Id(creature);
        return All(player).FirstOrDefault(i => Tag(i) == id);
    }

    /// <summary>A leash is free when it holds no creature and is not broken.</summary>
    internal static bool Free(ItemDrop.ItemData item, Player player)
    {
        // An untagged item is free unless its durability is 0 or less.
        var id = Tag(item);
        if (id == null) return item.m_durability > 0f;
        // A locally owned, valid link on the tagged creature means the leash is in use.
        foreach (var link in Link.All)
            if (link.Mine && link.nview.IsValid() && Id(link.nview.GetZDO().m_uid) == id) return false;

        // Otherwise the tag is parsed back into a ZDOID. If that world record names this player as
        // holder, the leash is in use.
        var parts = id.Split(':');
        if (parts.Length == 2 && long.TryParse(parts[0], out var user) && uint.TryParse(parts[1], out var uid)
            && ZDOMan.instance != null)
        {
            var zdo = ZDOMan.instance.GetZDO(new ZDOID(user, uid));
            if (zdo != null && player != null && zdo.GetLong(Link.KHolder) == player.GetPlayerID()) return false;
        }

        // A stale tag, where the creature is gone or held by someone else, doesn't block reuse;
        // only durability decides.
        return item.m_durability > 0f;
    }

    internal static List<ItemDrop.ItemData> FreeOf(Player player, params Kind[] kinds)
    {
        // Of(i) is never null here because All keeps only items that pass Is.
        return All(player).Where(i => kinds.Contains(Of(i).kind) && Free(i, player)).ToList();
    }

    /// <summary>How many leashes, lassos not counted, a player carries.</summary>
    internal static int Count(Player player) => All(player).Count(i => Of(i).kind != Kind.Lasso);
}
