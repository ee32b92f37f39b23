// Stand-in for the game's HitData: more of its members, as the mods call them.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class HitData
{
    public HitData() { }
    public HitData(float damage) { m_damage.m_damage = damage; }
    public partial struct DamageTypes
    {
        public void Modify(float p0)
        {
            m_damage *= p0; m_blunt *= p0; m_slash *= p0; m_pierce *= p0; m_chop *= p0; m_pickaxe *= p0;
            m_fire *= p0; m_frost *= p0; m_lightning *= p0; m_poison *= p0; m_spirit *= p0;
        }
    }
}

public partial class HitData
{
    public void ApplyModifier(float taken) => m_damage.Modify(taken);
    public bool m_blockable;
    public bool m_dodgeable;
    public Collider m_hitCollider;
    public float m_pushForce;
    public bool m_ranged;
    /// <summary>
    /// This is typed as object here, whereas in the game m_skill is a Skills.SkillType.
    /// </summary>
    public object m_skill;
    public float m_skillRaiseAmount;
    public float m_staggerMultiplier = 1f;
    public int m_statusEffectHash;
}
