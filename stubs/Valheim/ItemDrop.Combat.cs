// Stand-in for the game's item combat numbers: a weapon's damage, a shield's block power and deflection,
// read through the quality-aware getters (which the mods hook with Harmony).
using System;
using UnityEngine;

public partial class ItemDrop
{
    public partial class ItemData
    {
        public partial class SharedData
        {
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_blockPower;
            public float m_blockPowerPerLevel;
            public float m_deflectionForce;
            public float m_deflectionForcePerLevel;
        }

        private HitData.DamageTypes DamageAt(int quality)
        {
            HitData.DamageTypes damage = m_shared.m_damages;
            int above = Math.Max(0, quality - 1);
            if (above > 0)
            {
                HitData.DamageTypes per = m_shared.m_damagesPerLevel;
                damage.m_damage += per.m_damage * above; damage.m_blunt += per.m_blunt * above; damage.m_slash += per.m_slash * above;
                damage.m_pierce += per.m_pierce * above; damage.m_chop += per.m_chop * above; damage.m_pickaxe += per.m_pickaxe * above;
                damage.m_fire += per.m_fire * above; damage.m_frost += per.m_frost * above; damage.m_lightning += per.m_lightning * above;
                damage.m_poison += per.m_poison * above; damage.m_spirit += per.m_spirit * above;
            }
            return damage;
        }
    }
}
