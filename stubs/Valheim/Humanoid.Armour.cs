// Stand-in for the game's Humanoid armour: a helmet, chest, legs or shoulder (cape) item of the bag is worn in a
// slot of its own, one of each kind, leaving the hands as they are.
using UnityEngine;

public partial class Humanoid
{
    protected ItemDrop.ItemData m_helmetItem, m_chestItem, m_legItem, m_shoulderItem;

    public static bool IsArmour(ItemDrop.ItemData item) => item != null && item.m_shared.m_itemType is ItemDrop.ItemData.ItemType.Helmet
        or ItemDrop.ItemData.ItemType.Chest or ItemDrop.ItemData.ItemType.Legs or ItemDrop.ItemData.ItemType.Shoulder;

    private ref ItemDrop.ItemData ArmourSlot(ItemDrop.ItemData.ItemType type)
    {
        switch (type)
        {
            case ItemDrop.ItemData.ItemType.Helmet: return ref m_helmetItem;
            case ItemDrop.ItemData.ItemType.Chest: return ref m_chestItem;
            case ItemDrop.ItemData.ItemType.Legs: return ref m_legItem;
            default: return ref m_shoulderItem;
        }
    }

    private void EquipArmour(ItemDrop.ItemData item)
    {
        ref ItemDrop.ItemData slot = ref ArmourSlot(item.m_shared.m_itemType);
        if (slot != null) slot.m_equipped = false;
        slot = item;
        item.m_equipped = true;
    }

    private bool UnequipArmour(ItemDrop.ItemData item)
    {
        if (!IsArmour(item)) return false;
        ref ItemDrop.ItemData slot = ref ArmourSlot(item.m_shared.m_itemType);
        if (slot != item) return false;
        item.m_equipped = false;
        slot = null;
        return true;
    }
}
