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
            public float m_aiAttackMaxAngle;
            public float m_aiAttackRange;
            public bool m_aiInvertAngleCheck;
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
            public float m_swimStaminaModifier;
            public float m_timedBlockBonus;
        }
    }
}

public partial class ItemDrop
{
    public partial class ItemData
    {
        public enum AiTarget { Enemy, FriendHurt, Friend }
        public float GetBaseBlockPower(int quality) => m_shared.m_blockPower + Math.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel;
        public HitData.DamageTypes GetDamage() => GetDamage(m_quality, m_worldLevel);
        public float GetMaxDurability() => m_shared.m_maxDurability + Math.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;
        public float GetWeight() => m_shared.m_weight * m_stack;
        public bool HavePrimaryAttack() => m_shared.m_attack != null;
        public bool IsWeapon() => m_shared.m_itemType is ItemType.OneHandedWeapon or ItemType.TwoHandedWeapon or ItemType.TwoHandedWeaponLeft or ItemType.Bow or ItemType.Torch;
        public float m_lastAttackTime;
    }
}

public partial class ItemDrop
{
    /// <summary>A live drop may be picked up; with the pickup delay, only once it has lain half a second.</summary>
    public bool CanPickup(bool p0 = true) { ZNetView view = GetComponent<ZNetView>(); return view != null && view.IsValid() && (!p0 || GetTimeSinceSpawned() > 0.5); }
    /// <summary>Lays a stack of the item (its drop prefab, the given amount) in the world at the place.</summary>
    public static ItemDrop DropItem(ItemDrop.ItemData stack, int coins, Vector3 p2, Quaternion identity)
    {
        if (stack?.m_dropPrefab == null) return null;
        ItemDrop drop = UnityEngine.Object.Instantiate(stack.m_dropPrefab, p2, identity).GetComponent<ItemDrop>();
        if (drop == null) return null;
        drop.m_itemData = stack.Clone();
        drop.m_itemData.m_stack = coins;
        return drop;
    }
    /// <summary>A drop that is part of a built piece.</summary>
    public bool IsPiece() => GetComponent<Piece>() != null;
    public static void OnCreateNew(ItemDrop drop, bool p1 = default) => CheatUtils.MarkNew(drop, p1);
    public static void OnCreateNew(GameObject go) { ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null; if (drop != null) OnCreateNew(drop); }
}
