// Stand-in for the game's Projectile: Projectile, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Projectile : MonoBehaviour { }

public partial class Projectile
{
    private Vector3 m_vel;
    public float m_aoe;
    public bool m_aoeSkipWearNTear;
    public float m_attackForce;
    public bool m_blockable;
    public bool m_bounce;
    public bool m_canHitWater;
    public HitData.DamageTypes m_damage;
    public bool m_dodgeable;
    public bool m_doOwnerRaytest;
    public float m_drag;
    public float m_gravity;
    public EffectList m_hitEffects;
    public bool m_hitFriendly;
    public bool m_hitMidFlight;
    public bool m_hitOwner;
    public EffectList m_hitWaterEffects;
    public bool m_noDamageFriendly;
    public OnProjectileHit m_onHit;
    public bool m_onlyStopOnTerrain;
    public float m_raiseSkillAmount;
    public List<GameObject> m_randomSpawnOnHit = new List<GameObject>();
    public float m_rayRadius;
    public bool m_respawnItemOnHit;
    /// <summary>
    /// Typed object here; the game types m_skill as Skills.SkillType and m_spawnItem as
    /// ItemDrop.ItemData.
    /// </summary>
    public object m_skill;
    public object m_spawnItem;
    public GameObject m_spawnOnHit;
    public float m_spawnOnHitChance;
    public EffectList m_spawnOnHitEffects;
    public bool m_spawnOnTtl;
    public string m_statusEffect;
    public bool m_stayAfterHitDynamic;
    public bool m_stayAfterHitStatic;
    public float m_ttl;
}
