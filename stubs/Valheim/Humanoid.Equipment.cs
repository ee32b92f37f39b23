// Stand-in for the game's Humanoid equipment: the item held in the right hand (ammo, shield, trinket, utility and
// armour items to their own slots), the hovered object, and
// the interact animation (recorded: the stand-in has no animator).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Humanoid : Character
{
    protected ItemDrop.ItemData m_rightItem;
    protected GameObject m_hovering;
    public readonly List<GameObject> m_interactAnimations = new List<GameObject>();

    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    public GameObject GetHoverObject() => m_hovering;

    public virtual bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo && m_inventory.ContainsItem(item))
        {
            // Ammo goes to the ammo slot.
            if (m_ammoItem != null) m_ammoItem.m_equipped = false;
            m_ammoItem = item;
            item.m_equipped = true;
            return true;
        }
        if (item != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility && m_inventory.ContainsItem(item)) { EquipUtility(item); return true; }
        if (IsArmour(item) && m_inventory.ContainsItem(item)) { EquipArmour(item); return true; }
        if (item == null || !m_inventory.ContainsItem(item) || !item.IsEquipable()) return false;
        // A hand item is not taken out while swimming.
        if (IsSwimming() && !IsOnGround() && item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Tool) return false;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trinket) { EquipTrinket(item); return true; }
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
        {
            // A shield goes to the left hand.
            if (m_leftItem != null) m_leftItem.m_equipped = false;
            m_leftItem = item;
            item.m_equipped = true;
            return true;
        }
        if (m_rightItem != null) m_rightItem.m_equipped = false;
        m_rightItem = item;
        item.m_equipped = true;
        return true;
    }

    public virtual void UnequipItem(ItemDrop.ItemData item)
    {
        if (item != null && item == m_trinketItem) { UnequipTrinket(); return; }
        if (UnequipArmour(item)) return;
        if (item != null && item == m_utilityItem) { item.m_equipped = false; m_utilityItem = null; return; }
        if (item != null && item == m_leftItem)
        {
            item.m_equipped = false;
            m_leftItem = null;
            return;
        }
        if (item == null || m_rightItem != item) return;
        item.m_equipped = false;
        m_rightItem = null;
    }

    private void DoInteractAnimation(GameObject target) => m_interactAnimations.Add(target);
}
