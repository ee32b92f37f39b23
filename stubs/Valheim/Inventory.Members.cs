// Stand-in for the game's Inventory: more of its members, as the mods call them.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Inventory
{
    public bool AddItem(ItemDrop.ItemData name, int coins = default, int p2 = default, int p3 = default, long p4 = default, string p5 = default, bool p6 = default, bool p7 = default) {  return default; }
    public bool CanAddItem(GameObject gameObject, int yield = default) {  return default; }
    public bool ContainsItemByName(string name) {  return default; }
    public static object FindEmptySlot;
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
