// Stand-in for the game's weapon pick (EquipBestWeapon): against a creature, the weapon in the inventory with the
// most damage among those whose reach covers the distance to it, else the one with the most damage; a weapon that
// shoots needs its ammunition in the inventory.
using System;
using UnityEngine;

public partial class Humanoid
{
    private void EquipBestFor(Character target)
    {
        if (target == null) return;
        float distance = Vector3.Distance(target.transform.position, transform.position);
        ItemDrop.ItemData best = null, bestInReach = null;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            ItemDrop.ItemData.SharedData s = item.m_shared;
            bool weapon = s.m_itemType is ItemDrop.ItemData.ItemType.OneHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeapon or ItemDrop.ItemData.ItemType.Bow;
            if (!weapon || (!string.IsNullOrEmpty(s.m_ammoType) && m_inventory.GetAmmoItem(s.m_ammoType, null) == null)) continue;
            float damage = s.m_damages.GetTotalDamage();
            if (best == null || damage > best.m_shared.m_damages.GetTotalDamage()) best = item;
            if (s.m_aiAttackRange >= distance && (bestInReach == null || damage > bestInReach.m_shared.m_damages.GetTotalDamage())) bestInReach = item;
        }
        ItemDrop.ItemData pick = bestInReach ?? best;
        if (pick != null && pick != m_rightItem) EquipItem(pick);
    }
}
