// Stand-in for the game's Humanoid equipment: the item held in the right hand, the hovered object, and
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
        if (item == null || !m_inventory.ContainsItem(item) || !item.IsEquipable()) return false;
        if (m_rightItem != null) m_rightItem.m_equipped = false;
        m_rightItem = item;
        item.m_equipped = true;
        return true;
    }

    public virtual void UnequipItem(ItemDrop.ItemData item)
    {
        if (item == null || m_rightItem != item) return;
        item.m_equipped = false;
        m_rightItem = null;
    }

    private void DoInteractAnimation(GameObject target) => m_interactAnimations.Add(target);
}
