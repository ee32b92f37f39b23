// Stand-in for the game's Inventory: more of its members, as the mods call them.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class Inventory
{
    /// <summary>A new stack of the named item prefab: added when it fits, else null; the stack in the bag that took it is returned.</summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false, bool isNew = false)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Mathf.Min(stack, item.m_shared.m_maxStackSize);
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        int count = m_inventory.Count;
        int[] stacks = m_inventory.Select(i => i.m_stack).ToArray();
        if (!AddItem(item)) return null;
        // The last new stack, else the last one it went onto.
        return m_inventory.Count > count ? m_inventory[m_inventory.Count - 1] : m_inventory.Where((i, n) => i.m_stack != stacks[n]).LastOrDefault();
    }
    public bool CanAddItem(GameObject gameObject, int yield = -1)
    {
        ItemDrop drop = gameObject != null ? gameObject.GetComponent<ItemDrop>() : null;
        return drop != null && CanAddItem(drop.m_itemData, yield);
    }
    /// <summary>Whether the stack (the item's own when -1) fits onto matching stacks and into free slots.</summary>
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack < 0) stack = item.m_stack;
        int room = GetEmptySlots() * Math.Max(1, item.m_shared.m_maxStackSize);
        foreach (ItemDrop.ItemData have in m_inventory)
            if (have.m_shared.m_name == item.m_shared.m_name && have.m_quality == item.m_quality) room += Math.Max(0, have.m_shared.m_maxStackSize - have.m_stack);
        return room >= stack;
    }
    public bool ContainsItemByName(string name) => m_inventory.Exists(i => i.m_shared.m_name == name);
    public ItemDrop.ItemData GetAmmoItem(object ammoType, object p1) => m_inventory.Find(i => (i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo || i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable) && i.m_shared.m_ammoType == ammoType as string);
    public ItemDrop.ItemData GetItem(string name, int quality = -1) => m_inventory.Find(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality));
    public float GetTotalWeight() { float w = 0f; foreach (ItemDrop.ItemData i in m_inventory) w += i.GetWeight(); return w; }
    /// <summary>The items with durability that are worn below their maximum.</summary>
    public void GetWornItems(List<ItemDrop.ItemData> worn)
    {
        foreach (ItemDrop.ItemData i in m_inventory)
            if (i.m_shared.m_useDurability && i.m_durability < i.GetMaxDurability()) worn.Add(i);
    }
    public bool HaveEmptySlot() => GetEmptySlots() > 0;
    public int NrOfItems() => m_inventory.Count;
    public bool RemoveItem(string name, int amount)
    {
        if (CountItems(name) < amount) return false;
        RemoveItem(name, amount, -1);
        return true;
    }
}

public partial class Inventory
{
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
}
