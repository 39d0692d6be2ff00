// Stand-in for the game's building and crafting (Piece, PieceTable, WearNTear, Container, Portal, Recipe, CraftingStation), written from src/'s calls.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        // The cost at a quality: the first craft costs m_amount, each upgrade m_amountPerLevel per level.
        public int GetAmount(int qualityLevel)
        {
            if (qualityLevel <= 1) return m_amount;
            return (qualityLevel - 1) * m_amountPerLevel;
        }
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;

    // Building as the player's hammer does: station in range, resources paid, piece placed.
    public static GameObject Build(Humanoid builder, GameObject prefab, Vector3 position, Quaternion rotation)
    {
        Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
        if (piece == null || builder == null) return null;
        if (piece.m_craftingStation != null && CraftingStation.HaveStationInRange(piece.m_craftingStation.m_name, builder.transform.position) == null)
        {
            builder.Message(MessageHud.MessageType.Center, "Requires " + piece.m_craftingStation.m_name);
            return null;
        }
        if (!CraftingStation.HaveRequirements(builder, piece.m_resources, 0))
        {
            builder.Message(MessageHud.MessageType.Center, "Missing requirements");
            return null;
        }
        CraftingStation.ConsumeResources(builder, piece.m_resources, 0);
        return Instantiate(prefab, position, rotation);
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class WearNTear : MonoBehaviour
{
    public static List<WearNTear> s_allInstances = new List<WearNTear>();

    private ZNetView m_nview;
    private Piece m_piece;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        s_allInstances.RemoveAll(w => w == null);
        s_allInstances.Add(this);
    }

    public void OnDestroy()
    {
        s_allInstances.Remove(this);
    }

    // Broken: the piece goes and drops what it was built from.
    public void Destroy()
    {
        Remove();
    }

    // Taken down: the recoverable resources drop where it stood.
    public void Remove()
    {
        if (m_piece != null)
        {
            foreach (Piece.Requirement r in m_piece.m_resources)
            {
                if (r == null || !r.m_recover || r.m_resItem == null || r.m_amount <= 0) continue;
                ItemDrop.ItemData data = r.m_resItem.m_itemData.Clone();
                data.m_dropPrefab = r.m_resItem.gameObject;
                ItemDrop.DropItem(data, r.m_amount, transform.position + Vector3.up * 0.5f, Quaternion.identity);
            }
        }
        if (m_nview != null && m_nview.IsValid()) m_nview.Destroy();
        else Destroy(gameObject);
    }
}

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;

    private Inventory m_inventory;
    private bool m_inUse;
    private Humanoid m_user;

    private void Awake()
    {
        m_inventory = new Inventory(m_name, null, m_width, m_height);
    }

    public Inventory GetInventory()
    {
        if (m_inventory == null) m_inventory = new Inventory(m_name, null, m_width, m_height);
        return m_inventory;
    }

    public bool IsInUse() { return m_inUse; }

    // Opened by one player at a time; it closes when that player walks away.
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || character == null) return false;
        if (m_inUse && m_user == character)
        {
            Close();
            return true;
        }
        if (m_inUse) return false;
        // Opening only marks the container in use and lists its contents as a message. The game's
        // container opens the inventory window instead.
        m_inUse = true;
        m_user = character;
        List<string> items = new List<string>();
        foreach (ItemDrop.ItemData item in GetInventory().GetAllItems()) items.Add(item.m_shared.m_name + " x" + item.m_stack);
        character.Message(MessageHud.MessageType.TopLeft, m_name + ": " + (items.Count > 0 ? string.Join(", ", items) : "empty"));
        return true;
    }

    public void Close()
    {
        m_inUse = false;
        m_user = null;
    }

    private void Update()
    {
        if (m_inUse && (m_user == null || Vector3.Distance(m_user.transform.position, transform.position) > 5f)) Close();
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

    public string GetHoverName() { return m_name; }

    public string GetHoverText()
    {
        string text = m_name + (m_inUse ? " (open)" : "") + "\n[<color=yellow><b>E</b></color>] Open";
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }
}

// A portal: Use takes the player to the nearest other portal of the world (found by its ZDO, so it
// may be unloaded), through Player.TeleportTo, to a point in front of it.
public class Portal : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Portal";

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        ZNetView nview = GetComponent<ZNetView>();
        if (hold || !(character is Player player) || nview == null || !nview.IsValid()) return false;
        ZDO mine = nview.GetZDO(), other = null;
        foreach (ZDO zdo in ZDOMan.instance.WithPrefab(mine.GetPrefab()))
            if (zdo != mine && (other == null || Vector3.Distance(zdo.GetPosition(), transform.position) < Vector3.Distance(other.GetPosition(), transform.position)))
                other = zdo;
        if (other == null) return false;
        return player.TeleportTo(other.GetPosition() + other.GetRotation() * Vector3.forward * 2f, other.GetRotation(), true);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

    public string GetHoverName() { return m_name; }

    public string GetHoverText()
    {
        string text = m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] Travel";
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    public int GetRequiredStationLevel(int quality)
    {
        return Mathf.Max(1, m_minStationLevel) + (quality - 1);
    }
}

public class CraftingStation : MonoBehaviour, Hoverable
{
    public string m_name = "";
    public float m_rangeBuild = 20f;
    public int m_level = 1;

    public int GetLevel() { return m_level; }

    public string GetHoverName() { return m_name; }

    public string GetHoverText()
    {
        string text = m_name + " (level " + m_level + ")";
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    // A live station of that name whose range covers the point.
    public static CraftingStation HaveStationInRange(string name, Vector3 point)
    {
        foreach (CraftingStation station in Engine.All<CraftingStation>())
            if (station.m_name == name && Vector3.Distance(station.transform.position, point) <= station.m_rangeBuild) return station;
        return null;
    }

    public static bool HaveRequirements(Humanoid user, Piece.Requirement[] resources, int qualityLevel)
    {
        Inventory inventory = user != null ? user.GetInventory() : null;
        if (inventory == null) return false;
        foreach (Piece.Requirement r in resources)
        {
            if (r == null || r.m_resItem == null) continue;
            int amount = r.GetAmount(qualityLevel);
            if (amount > 0 && inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) < amount) return false;
        }
        return true;
    }

    public static void ConsumeResources(Humanoid user, Piece.Requirement[] resources, int qualityLevel)
    {
        Inventory inventory = user.GetInventory();
        foreach (Piece.Requirement r in resources)
        {
            if (r == null || r.m_resItem == null) continue;
            int amount = r.GetAmount(qualityLevel);
            if (amount > 0) inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, amount);
        }
    }

    // Crafting at a station as the crafting window does: quality 1 makes new items,
    // a higher quality upgrades one of quality - 1 in the bag. Returns the item made or upgraded.
    public static ItemDrop.ItemData Craft(Humanoid user, Recipe recipe, int quality = 1)
    {
        if (user == null || recipe == null || recipe.m_item == null || !recipe.m_enabled) return null;
        Inventory inventory = user.GetInventory();
        if (recipe.m_craftingStation != null)
        {
            CraftingStation station = HaveStationInRange(recipe.m_craftingStation.m_name, user.transform.position);
            if (station == null)
            {
                user.Message(MessageHud.MessageType.Center, "Requires " + recipe.m_craftingStation.m_name);
                return null;
            }
            if (station.GetLevel() < recipe.GetRequiredStationLevel(quality))
            {
                user.Message(MessageHud.MessageType.Center, "Requires a better station");
                return null;
            }
        }
        ItemDrop.ItemData upgraded = null;
        if (quality > 1)
        {
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                if (item.m_shared.m_name == recipe.m_item.m_itemData.m_shared.m_name && item.m_quality == quality - 1) { upgraded = item; break; }
            if (upgraded == null || quality > upgraded.m_shared.m_maxQuality) return null;
        }
        if (!HaveRequirements(user, recipe.m_resources, quality))
        {
            user.Message(MessageHud.MessageType.Center, "Missing requirements");
            return null;
        }
        ConsumeResources(user, recipe.m_resources, quality);
        if (upgraded != null)
        {
            upgraded.m_quality = quality;
            upgraded.m_durability = upgraded.GetMaxDurability(quality);
            user.Message(MessageHud.MessageType.TopLeft, "Upgraded " + upgraded.m_shared.m_name + " to quality " + quality);
            return upgraded;
        }
        // The item is added with crafter ID 0 and an empty crafter name, whereas the game's
        // crafting stamps the crafting player's.
        ItemDrop.ItemData made = inventory.AddItem(recipe.m_item.gameObject.name, recipe.m_amount, 1, 0, 0L, "", false);
        if (made != null) user.Message(MessageHud.MessageType.TopLeft, "Crafted " + made.m_shared.m_name, recipe.m_amount);
        return made;
    }
}
