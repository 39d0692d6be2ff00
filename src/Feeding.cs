using System.Collections.Generic;
using System.Linq;
using static System.String;
using HarmonyLib;
using UnityEngine;

namespace Leash;

// hand feeding and the pets' palate
internal static class Feeding
{
    internal const string RpcFood = "WelvotraLeash_HandFood"; // feeding player → owner: eaten from user's hand
    internal const string RpcPuke = "WelvotraLeash_Puke";     // owner → all: refused food, puke played for everyone

    // extra eat table from the hand-food setting, built once
    private static Dictionary<string, HashSet<string>> table;

    /// <summary>
    /// The next lookup rebuilds the table from the current setting.
    /// </summary>
    internal static void Clear() => table = null;

    // item names a prefab eats by the hand-food setting
    private static HashSet<string> TableFoods(string kind)
    {
        // Without an ObjectDB nothing is cached, so a later call can still build the table.
        if (kind == null || ObjectDB.instance == null) return null;
        if (table == null)
        {
            table = new Dictionary<string, HashSet<string>>();
            foreach (var species in LeashMath.ParseSpecies(Plugin.HandFoods.Value))
            {
                var names = new HashSet<string>();
                foreach (var food in species.Foods)
                {
                    // Unknown prefab names are skipped. Display names are stored because items are
                    // compared by m_shared.m_name.
                    var drop = ObjectDB.instance.GetItemPrefab(food)?.GetComponent<ItemDrop>();
                    if (drop != null) names.Add(drop.m_itemData.m_shared.m_name);
                }
                // A prefab listed more than once gets the union of its foods.
                if (table.TryGetValue(species.Prefab, out var known)) known.UnionWith(names);
                else table[species.Prefab] = names;
            }
        }
        return table.TryGetValue(kind, out var foods) ? foods : null;
    }

    internal static bool Suits(Link link, ItemDrop.ItemData item)
    {
        string name = item.m_shared.m_name;
        var spec = Bait.Of(item);
        var foods = Taming.FoodsOf(link);
        if (foods != null && foods.Any(f => f != null && (f.m_itemData.m_shared.m_name == name
            || (spec != null && spec.foods.Contains(f.m_itemData.m_shared.m_name))))) return true;
        string prefab = Utils.GetPrefabName(link.gameObject);
        // If the animal's own prefab has no entry, its adult form's entry is used.
        var fromTable = TableFoods(prefab) ?? TableFoods(Herds.AdultOf(prefab));
        if (fromTable == null || !fromTable.Contains(name)) return false;
        // A share of 1 or more accepts the whole table.
        if (link.dietShare >= 1) return true;
        // tiered pickiness: which items this pet accepts is a pure function of (seed, share), no stored list
        return LeashMath.PickyByTier(fromTable.OrderBy(n => n, System.StringComparer.Ordinal)
            .Select(n => new KeyValuePair<string, int>(n, Traits.Tier(Traits.Item(n)))).ToList(),
            link.dietSeed, link.dietShare).Contains(name);
    }

    private static bool Edible(ItemDrop.ItemData item)
        => item.m_shared.m_food > 0 || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable
            || Bait.Of(item) != null;

    // interact with an animal while holding an item: bait for an untamed one, its food
    // from the hand, or anything edible that it refuses
    internal static bool Use(Tameable tame, Humanoid user, ItemDrop.ItemData item)
    {
        // Returning false means the interaction is not handled here.
        if (!Plugin.On(Plugin.HandFeedOn) || user is not Player p || p != Player.m_localPlayer || item == null) return false;
        var link = tame.GetComponent<Link>();
        if (link == null || link.character == null || link.character.IsDead() || link.nview == null || !link.nview.IsValid()) return false;
        // bait for an untamed one goes through taming
        if (Bait.Of(item) != null && !link.character.IsTamed() && Bait.FeedTarget(p, item) == link)
        { Bait.Feed(p, item, link); return true; }
        bool suits = Suits(link, item);
        // Inedible items it refuses stay in the hand. Edible wrong food is still taken.
        if (!suits && !Edible(item)) return false;
        var inv = p.GetInventory();
        if (!inv.ContainsItem(item)) return false;
        string name = item.m_shared.m_name;
        inv.RemoveItem(item, 1);
        // Only the name travels, because the item is already removed. The player's position
        // becomes the point to flee from.
        link.nview.InvokeRPC(RpcFood, name, suits, p.transform.position);
        p.Message(MessageHud.MessageType.Center, suits
            ? Plugin.T(Leash.Name(link) + " ест с руки", Leash.Name(link) + " eats from your hand")
            : Plugin.T(Leash.Name(link) + " это не ест!", Leash.Name(link) + " does not eat that!"));
        return true;
    }

    internal static void Food(Link link, string name, bool suits, Vector3 from)
    {
        // Only the owner applies the result.
        if (link == null || !link.Owner || link.character == null || link.tame == null) return;
        var c = link.character;
        if (suits)
        {
            // No item is passed, because only its name arrived.
            link.tame.OnConsumedItem(null);
            Traits.Meal(link, Traits.Item(name));
            // a wild one fed while calm stays calm longer
            if (!c.IsTamed() && Bait.Calm(c)) Bait.ExtendCalm(link);
            Husbandry.Gain(c.transform.position, 1f);
            return;
        }
        Bait.Disturbed(c);
        // For example, a setting of 30 gives a 30% chance of fleeing, and otherwise the animal
        // pukes.
        if (Random.value * 100f < Plugin.WrongFoodScare.Value)
        {
            link.fleeFrom = from;
            link.fleeUntil = Time.time + Plugin.ScareSeconds.Value;
            Taming.Frighten(c, Plugin.ScareSeconds.Value);
        }
        else link.nview.InvokeRPC(ZNetView.Everybody, RpcPuke);
        Plugin.Debug("wrong food for " + c.m_name + ": " + name);
    }

    // puke effect at the animal's head; a networked effect is spawned by the owner only
    internal static void Puke(Link link)
    {
        if (link == null || link.character == null || ZNetScene.instance == null) return;
        var effect = ZNetScene.instance.GetPrefab("fx_Puke")
            ?? ObjectDB.instance?.GetStatusEffect("Puke".GetStableHashCode())?.m_startEffects?
                .m_effectPrefabs?.FirstOrDefault(e => e?.m_prefab != null)?.m_prefab;
        // Only the owner spawns a networked effect, so one copy exists. A local effect plays on
        // every client.
        if (effect == null || (effect.GetComponent<ZNetView>() != null && !link.Owner)) return;
        var c = link.character;
        Object.Instantiate(effect, c.GetHeadPoint(), Quaternion.LookRotation(c.transform.forward, Planet.Up(c.transform.position)));
    }

    // while the scare holds, the animal runs away from where the refused food came from
    internal static bool Flee(BaseAI ai, Link link, float dt)
    {
        if (link == null || Time.time >= link.fleeUntil) return false;
        var up = Planet.Up(link.transform.position);
        var away = link.transform.position - link.fleeFrom;
        // Removing the up component keeps the escape along the ground on a curved surface.
        away -= up * Vector3.Dot(away, up);
        // Closer than 0.1 m the direction is undefined, so the animal backs away instead.
        if (away.sqrMagnitude < 0.01f) away = -link.transform.forward;
        // The target is re-aimed 6 m ahead on every call.
        ai.MoveTo(dt, link.transform.position + away.normalized * 6f, 0f, true);
        return true;
    }
}
