// Stand-in for the game's Inventory (a grid of stacked items with weights), written from src/'s calls.
using System;
using System.Collections.Generic;
using UnityEngine;

public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public override string ToString() { return "(" + x + ", " + y + ")"; }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly string m_name;
    private readonly int m_width;
    private readonly int m_height;

    public Action m_onChanged;

    /// <summary>
    /// bkg is ignored in this stub, unlike the game's Inventory, which keeps it as the grid's
    /// background. Width and height are raised to at least 1 here.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = Math.Max(1, w);
        m_height = Math.Max(1, h);
    }

    public int GetWidth() { return m_width; }
    public int GetHeight() { return m_height; }
    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }
    public bool ContainsItem(ItemDrop.ItemData item) { return item != null && m_inventory.Contains(item); }

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_gridPos.x == x && item.m_gridPos.y == y) return item;
        return null;
    }

    public float GetTotalWeight()
    {
        float weight = 0f;
        foreach (ItemDrop.ItemData item in m_inventory) weight += item.GetWeight();
        return weight;
    }

    // Counts by the item's shared name, as recipes do.
    public int CountItems(string name, int quality = -1)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality)) count += item.m_stack;
        return count;
    }

    // Adds the item: first onto matching stacks, the rest into the first free slot.
    public bool AddItem(ItemDrop.ItemData item)
    {
        return item != null && Put(item) != null;
    }

    // Adds items made from the named item prefab; returns the stack the last ones went to.
    public ItemDrop.ItemData AddItem(string name, int stack = 1, int quality = 1, int variant = 0, long crafterID = 0L, string crafterName = "", bool pickedUp = false)
    {
        // pickedUp is ignored in this stub. The game's Inventory records it on the new item.
        ItemDrop.ItemData made = ItemOf(name);
        if (made == null) return null;
        ItemDrop.ItemData last = null;
        while (stack > 0)
        {
            ItemDrop.ItemData item = made.Clone();
            item.m_quality = Mathf.Clamp(quality, 1, Math.Max(1, item.m_shared.m_maxQuality));
            item.m_variant = variant;
            item.m_durability = item.GetMaxDurability();
            item.m_crafterID = crafterID;
            item.m_crafterName = crafterName;
            item.m_equipped = false;
            item.m_stack = Math.Min(stack, Math.Max(1, item.m_shared.m_maxStackSize));
            stack -= item.m_stack;
            ItemDrop.ItemData put = Put(item);
            if (put == null) break;
            last = put;
        }
        return last;
    }

    // A new item of the named item prefab, or null when there is none.
    private static ItemDrop.ItemData ItemOf(string name)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        if (prefab == null && ZNetScene.instance != null) prefab = ZNetScene.instance.GetPrefab(name);
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        return item;
    }

    private ItemDrop.ItemData Put(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData last = null;
        if (item.m_shared.m_maxStackSize > 1)
        {
            foreach (ItemDrop.ItemData other in m_inventory)
            {
                if (other == item || other.m_shared.m_name != item.m_shared.m_name || other.m_quality != item.m_quality) continue;
                int moved = Math.Min(other.m_shared.m_maxStackSize - other.m_stack, item.m_stack);
                if (moved <= 0) continue;
                other.m_stack += moved;
                item.m_stack -= moved;
                last = other;
                if (item.m_stack == 0)
                {
                    Changed();
                    return last;
                }
            }
        }
        if (m_inventory.Contains(item)) return item;
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null)
                {
                    item.m_gridPos = new Vector2i(x, y);
                    m_inventory.Add(item);
                    Changed();
                    return item;
                }
        if (last != null) Changed();
        return null;
    }

    // Moves up to amount of the other inventory's item into this one; returns how many moved.
    public int MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount)
    {
        if (item == null || fromInventory == null || !fromInventory.ContainsItem(item)) return 0;
        ItemDrop.ItemData moved = item.Clone();
        moved.m_stack = Math.Min(amount, item.m_stack);
        moved.m_equipped = false;
        int wanted = moved.m_stack;
        int placed = AddItem(moved) ? wanted : wanted - moved.m_stack;
        if (placed > 0) fromInventory.RemoveItem(item, placed);
        return placed;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (item == null || !m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (item == null || !m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    // Removes the amount by shared name, from the smallest stacks first.
    public void RemoveItem(string name, int amount, int quality = -1)
    {
        List<ItemDrop.ItemData> matching = m_inventory.FindAll(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality));
        matching.Sort((a, b) => a.m_stack.CompareTo(b.m_stack));
        foreach (ItemDrop.ItemData item in matching)
        {
            if (amount <= 0) break;
            int taken = Math.Min(amount, item.m_stack);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    // The bag in a profile: each item by its prefab name, with stack, quality, durability, slot and custom data.
    public void Save(ZPackage pkg)
    {
        // Unlike the game's save, no format version is written. Variant, crafter and equipped
        // state are left out, so items read back by Load lose them.
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_customData.Count);
            foreach (KeyValuePair<string, string> kv in item.m_customData)
            {
                pkg.Write(kv.Key);
                pkg.Write(kv.Value);
            }
        }
    }

    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string name = pkg.ReadString();
            int stack = pkg.ReadInt(), quality = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            Vector2i slot = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            var data = new Dictionary<string, string>();
            for (int n = pkg.ReadInt(); n > 0; n--) data[pkg.ReadString()] = pkg.ReadString();
            ItemDrop.ItemData item = ItemOf(name);
            if (item == null) continue;
            item.m_stack = stack;
            item.m_quality = quality;
            item.m_durability = durability;
            item.m_gridPos = slot;
            item.m_customData = data;
            m_inventory.Add(item);
        }
        Changed();
    }

    private void Changed()
    {
        if (m_onChanged != null) m_onChanged();
    }
}
