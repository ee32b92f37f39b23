// Stand-in for the game's Aoe: an area that hurts the characters within its radius, with the members the mods call.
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
}

public partial class Aoe : IProjectile
{
    private Character m_owner;
    private ItemDrop.ItemData m_itemData;
    private float m_age;
    private readonly Dictionary<Character, float> m_hitAt = new Dictionary<Character, float>();

    /// <summary>Sets it off for its owner with the weapon; with the attack's settings in use, the blow's damage, push and skill.</summary>
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_itemData = item;
        if (hitData == null || !m_useAttackSettings) return;
        m_damage = hitData.m_damage;
        m_attackForce = hitData.m_pushForce;
        if (hitData.m_skill is Skills.SkillType skill) m_skill = skill;
    }

    /// <summary>
    /// Each fixed step, every character within its radius that it may hit takes its blow: once, or again after each hit
    /// interval when it hits the same one again. Its time up, it is gone.
    /// </summary>
    private void FixedUpdate()
    {
        m_age += Time.fixedDeltaTime;
        if (m_ttl > 0f && m_age > m_ttl)
        {
            ZNetView view = GetComponent<ZNetView>();
            if (view != null && view.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
            else Destroy(gameObject);
            return;
        }
        if (!m_hitCharacters) return;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c.IsDead() || Vector3.Distance(c.GetCenterPoint(), transform.position) > m_radius + c.GetRadius() || !MayHit(c)) continue;
            if (m_hitAt.TryGetValue(c, out float at) && !(m_hitSame && m_hitInterval > 0f && m_age - at >= m_hitInterval)) continue;
            m_hitAt[c] = m_age;
            HitData hit = new HitData { m_damage = m_damage, m_point = c.GetCenterPoint(), m_dir = (c.transform.position - transform.position).normalized, m_pushForce = m_attackForce, m_skill = m_skill };
            hit.SetAttacker(m_owner);
            if (hit.GetTotalDamage() > 0f) c.Damage(hit);
        }
    }

    private bool MayHit(Character c)
    {
        if (m_owner == null) return true;
        if (c == m_owner) return m_hitOwner;
        return BaseAI.IsEnemy(m_owner, c) ? m_hitEnemy : m_hitFriendly;
    }
}
