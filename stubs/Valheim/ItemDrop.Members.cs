// Stand-in for the game's ItemDrop: more of its members, as the mods call them.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ItemDrop
{
    public partial class ItemData
    {
        public partial class SharedData
        {
            public float m_aiAttackInterval;
            public object m_aiAttackMaxAngle;
            public float m_aiAttackRange;
            public object m_aiInvertAngleCheck;
            public ItemDrop.ItemData.AiTarget m_aiTargetType;
            public string m_ammoType;
            public float m_armor;
            public ItemDrop.ItemData.ItemType m_attachOverride;
            public Attack m_attack;
            public float m_equipDuration;
            public object m_equipStatusEffect;
            public float m_food;
            public float m_foodBurnTime;
            public float m_foodRegen;
            public Attack m_secondaryAttack;
            public Skills.SkillType m_skillType;
            public float m_timedBlockBonus;
        }
    }
}

public partial class ItemDrop
{
    public partial class ItemData
    {
        public enum AiTarget { Enemy, FriendHurt, Friend }
        public float GetBaseBlockPower(int quality) {  return default; }
        public HitData.DamageTypes GetDamage() {  return default; }
        public float GetMaxDurability() {  return default; }
        public float GetWeight() {  return default; }
        public bool HavePrimaryAttack() {  return default; }
        public bool IsWeapon() {  return default; }
        public float m_lastAttackTime;
    }
}

public partial class ItemDrop
{
    public bool CanPickup(bool p0) {  return default; }
    public static void DropItem(ItemDrop.ItemData stack, int coins, Vector3 p2, Quaternion identity) {  }
    public bool IsPiece() {  return default; }
    public static void OnCreateNew(ItemDrop drop, bool p1 = default) => CheatUtils.MarkNew(drop, p1);
    public static void OnCreateNew(GameObject go) { ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null; if (drop != null) OnCreateNew(drop); }
    public static void SaveToZDO(ItemDrop.ItemData itemData, ZDO p1) {  }
}
