// Stand-in for the game's Inventory: more of its members, as the mods call them.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Inventory
{
    /// <summary>A new stack of the named item prefab: added when it fits, else null.</summary>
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
        return AddItem(item) ? item : null;
    }
    public bool CanAddItem(GameObject gameObject, int yield = default) {  return default; }
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1) {  return default; }
    public bool ContainsItemByName(string name) {  return default; }
    public ItemDrop.ItemData GetAmmoItem(object ammoType, object p1) {  return default; }
    public ItemDrop.ItemData GetItem(string name, int quality) {  return default; }
    public float GetTotalWeight() {  return default; }
    public void GetWornItems(List<ItemDrop.ItemData> worn) {  }
    public bool HaveEmptySlot() {  return default; }
    public int NrOfItems() {  return default; }
    public bool RemoveItem(string name, int more) {  return default; }
}

public partial class Inventory
{
    public int GetEmptySlots() {  return default; }
}
