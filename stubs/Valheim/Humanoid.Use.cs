// Stand-in for the game's Humanoid item use: an equipable item is put in or taken out of the hand; any other item
// is left as it is (the game's eating and other uses are not stood in for).
using System;
using UnityEngine;

public partial class Humanoid
{
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (item == null || !item.IsEquipable()) return;
        if (m_rightItem == item) UnequipItem(item);
        else EquipItem(item);
    }
}
