// Stand-in for the game's Humanoid item use: an item is first offered to what the user looks at; else an equipable
// item is put in or taken out of the hand, and any other item is left as it is (the game's eating and other uses are
// not stood in for).
using System;
using UnityEngine;

public partial class Humanoid
{
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (item == null) return;
        // An item used while looking at something is offered to it first (a fire takes it as fuel, a stand puts it up).
        if (!fromInventoryGui && m_hovering != null && m_hovering.GetComponentInParent<Interactable>() is Interactable target && target.UseItem(this, item)) return;
        if (!item.IsEquipable()) return;
        if (m_rightItem == item) UnequipItem(item);
        else EquipItem(item);
    }
}
