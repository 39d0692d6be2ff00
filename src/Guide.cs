using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Leash;

// Knows what each bait and each leash does, and to whom.
internal static class Guide
{
    // One text per bait, one per leash and quality; they do not change, and are handed out over and over.
    private static readonly Dictionary<string, string> cache = new Dictionary<string, string>();
    private static List<GameObject> tameables;

    /// <summary>
    /// The cache and the prefab list are never refreshed on their own, so drop both whenever the
    /// prefabs or the settings behind the texts change.
    /// </summary>
    internal static void Clear()
    {
        cache.Clear();
        tameables = null;
        Feeding.Clear();
    }

    // At most this many names on one line.
    private const int MaxNames = 24;

    // The two lines a player reads before buying one.
    internal static string Lines(ItemDrop.ItemData item)
    {
        if (item == null || ZNetScene.instance == null) return "";
        var bait = Bait.Of(item);
        // The "bait:" prefix keeps bait keys apart from leash keys. Leash keys carry the quality
        // because a lasso's text depends on it.
        var key = bait != null ? "bait:" + bait.prefab
                  : Item.Is(item) ? Item.Of(item).prefab + ":" + item.m_quality
                  : null;
        if (key == null) return "";
        if (cache.TryGetValue(key, out var text)) return text;
        text = bait != null ? ForBait(bait)
             : Item.Of(item).kind == Kind.Lasso ? ForLasso(item.m_quality)
             : ForLeash(Item.Of(item).kind);
        cache[key] = text;
        return text;
    }

    private static List<GameObject> Tameables()
    {
        if (tameables != null) return tameables;
        return tameables = ZNetScene.instance.m_prefabs
            .Where(p => p != null && p.GetComponent<Tameable>() != null &&
                        p.GetComponent<Character>() is { } c && !c.IsPlayer() && !c.m_boss).ToList();
    }

    private static float Health(GameObject prefab) => prefab.GetComponent<Character>().m_health;

    private static string Name(GameObject prefab) =>
        Localization.instance.Localize(prefab.GetComponent<Character>().m_name);

    // One line of names; "$" entries are unnamed variants the player never sees, and repeats go.
    private static string List(IEnumerable<GameObject> prefabs)
    {
        // Weakest first. Distinct keeps the first place a name appears, so a name shared by
        // several variants sits where its weakest one is.
        var names = prefabs.OrderBy(Health).Select(Name)
            .Where(n => !string.IsNullOrWhiteSpace(n) && !n.StartsWith("$")).Distinct().ToList();
        if (names.Count == 0) return Plugin.T("никого", "no one");
        // With 30 names, 24 are shown and the line ends in ", …".
        return string.Join(", ", names.Take(MaxNames)) + (names.Count > MaxNames ? ", …" : "");
    }

    private static string ForBait(Bait.Spec spec)
    {
        // Which creatures take to it, then which are calm enough for the bait to settle.
        var eats = Tameables().Where(p =>
        {
            var foods = Taming.FoodsOfPrefab(Utils.GetPrefabName(p));
            return foods != null && foods.Any(f => f != null && spec.foods.Contains(f.m_itemData.m_shared.m_name));
        }).ToList();
        // Health equal to the limit still counts as calmed. Everything else that eats the bait is
        // only lured.
        var calmed = eats.Where(p => Health(p) <= Plugin.CalmMaxHealth.Value).ToList();
        var lured = eats.Except(calmed).ToList();

        var text = "\n\n" + Plugin.T("<color=#8BD16A>Успокаивает:</color> ", "<color=#8BD16A>Calms:</color> ") + List(calmed);
        if (lured.Count > 0) text += "\n" + Plugin.T("<color=#E0B050>Только приманивает (сильнее):</color> ", "<color=#E0B050>Only lures (too strong):</color> ") + List(lured);
        return text;
    }

    // This lasso's level and every one above it, each with what it gains.
    private static string ForLasso(int quality)
    {
        var catchable = ZNetScene.instance.m_prefabs.Where(p =>
            p != null && p.GetComponent<Tameable>() != null && p.GetComponent<Character>() is { } c
            && !c.IsPlayer() && LeashMath.Catchable(Utils.GetPrefabName(p), Plugin.LassoCreatures.Value, 0, 1)).ToList();

        var text = "";
        var from = Mathf.Clamp(quality, 1, 4);
        // The ceiling of the level below, used only from the second pass on. The first level lists
        // everyone up to its own ceiling.
        double before = from > 1 ? Plugin.LassoMaxHealth.Value * LeashMath.LassoLevel(from - 1) : -1;
        for (int level = from; level <= 4; level++)
        {
            var max = Plugin.LassoMaxHealth.Value * LeashMath.LassoLevel(level);
            // Example: with ceilings of 100 at level 2 and 250 at level 3, a level 2 lasso lists
            // up to 100 as caught, then those above 100 up to 250 as gained at 3.
            var gained = catchable.Where(p => Health(p) <= max && (level == from || Health(p) > before)).ToList();
            before = max;
            // A level that adds no one is skipped, but its ceiling still becomes the next floor.
            if (gained.Count == 0) continue;
            text += "\n" + (level == from
                ? Plugin.T("<color=#8BD16A>Ловит:</color> ", "<color=#8BD16A>Catches:</color> ")
                : Plugin.T($"<color=#E0B050>С улучшением до {level}:</color> ", $"<color=#E0B050>Upgraded to {level}:</color> ")) + List(gained);
        }
        return text.Length > 0 ? "\n" + text : "";
    }

    // What this leash holds, and what is stronger than it.
    private static string ForLeash(Kind kind)
    {
        var strength = (float)Plugin.StrengthOf(kind).Value;
        var tame = Tameables();
        var held = tame.Where(p => Health(p) <= strength).ToList();
        var overpowers = tame.Except(held).ToList();

        var text = "\n\n" + Plugin.T("<color=#8BD16A>Держит без износа:</color> ", "<color=#8BD16A>Holds without wear:</color> ") + List(held);
        if (overpowers.Count > 0) text += "\n" + Plugin.T("<color=#E0B050>Сильнее него (быстро износится):</color> ", "<color=#E0B050>Stronger (wears it fast):</color> ") + List(overpowers);
        return text;
    }
}
