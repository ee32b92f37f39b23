// Stand-in for the game's Humanoid hands: the left-hand item, the weapon in use (the right hand's
// weapon, else the left hand's, else none), starting its attack, and the block timer (-1 while not blocking).
using UnityEngine;

public partial class Humanoid
{
    private ItemDrop.ItemData m_leftItem;
    private float m_blockTimer = -1f;

    public ItemDrop.ItemData LeftItem => m_leftItem;
    public ItemDrop.ItemData RightItem => m_rightItem;

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon()) return m_rightItem;
        if (m_leftItem != null && m_leftItem.IsWeapon() && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield) return m_leftItem;
        return null;
    }

    /// <summary>Starts the weapon's primary or secondary attack: a copy of it is the attack under way.</summary>
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        Attack attack = weapon == null ? null : secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (attack == null) return false;
        m_currentAttack = attack.Clone();
        m_currentAttack.Start(this, weapon);
        weapon.m_lastAttackTime = Time.time;
        return true;
    }
}
