// Stand-in for the game's Inventory as a bag: items sit in grid slots (the free slot FindEmptySlot gives);
// adding stacks onto matching stacks, counting and removing by item name, and the item at a slot.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class Inventory
{
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;

    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public bool HaveItem(string name) => m_inventory.Any(i => i.m_shared.m_name == name);

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) =>
        m_inventory.Where(i => (name == null || i.m_shared.m_name == name) && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);

    /// <summary>Adds a copy of the prefab's item: onto matching stacks first, then into free slots.</summary>
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab.GetComponent<ItemDrop>();
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return AddItem(item) ? item : null;
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        int left = item.m_stack;
        foreach (ItemDrop.ItemData stack in m_inventory)
        {
            if (left <= 0) break;
            if (stack.m_shared.m_name != item.m_shared.m_name || stack.m_quality != item.m_quality) continue;
            int room = stack.m_shared.m_maxStackSize - stack.m_stack;
            int moved = Math.Min(room, left);
            stack.m_stack += moved;
            left -= moved;
        }
        while (left > 0)
        {
            Vector2i? slot = FreeSlot();
            if (slot == null) return false;
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = Math.Min(left, Math.Max(1, item.m_shared.m_maxStackSize));
            copy.m_gridPos = slot.Value;
            left -= copy.m_stack;
            m_inventory.Add(copy);
        }
        return true;
    }

    /// <summary>Puts the item itself at a slot (the stand-in's way to lay out a hotbar).</summary>
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (GetItemAt(pos.x, pos.y) != null) return false;
        item.m_gridPos = pos;
        m_inventory.Add(item);
        return true;
    }

    private Vector2i? FreeSlot()
    {
        Vector2i slot = FindEmptySlot(false);
        return slot.x >= 0 ? slot : (Vector2i?)null;
    }

    /// <summary>Takes amount off the item's stack; the item leaves the bag when its stack is used up.</summary>
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item) || amount <= 0) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    /// <summary>Takes amount of the named item, from the smallest stacks first.</summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality)).OrderBy(i => i.m_stack).ToList())
        {
            if (amount <= 0) break;
            int taken = Math.Min(item.m_stack, amount);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
    }
}
