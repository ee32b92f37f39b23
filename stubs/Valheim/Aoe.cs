// Stand-in for the game's Aoe: Aoe, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Aoe : MonoBehaviour { }

public partial class Aoe
{
    public float m_attackForce;
    public bool m_blockable;
    public bool m_canRaiseSkill;
    public HitData.DamageTypes m_damage;
    public HitData.DamageTypes m_damagePerLevel;
    public float m_damageSelf;
    public bool m_dodgeable;
    public bool m_hitCharacters;
    public EffectList m_hitEffects;
    public bool m_hitEnemy;
    public bool m_hitFriendly;
    public float m_hitInterval;
    public bool m_hitOwner;
    public bool m_hitProps;
    public bool m_hitSame;
    public bool m_hitTerrain;
    public bool m_ignorePVP;
    public string m_name;
    public float m_radius;
    public Skills.SkillType m_skill;
    public string m_statusEffect;
    public float m_ttl;
    public bool m_useAttackSettings;
    public bool m_useTriggers;
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo) {  }
}
