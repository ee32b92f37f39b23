// Stand-in for the game's Projectile: the methods the mods hook with Harmony, with the parameter names the patches inject.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Projectile : IProjectile
{
    /// <summary>
    /// Launches it: its owner, its velocity, and from the blow (when one is given) its damage, push and skill; the
    /// weapon and ammunition it came from.
    /// </summary>
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_weapon = item;
        m_ammo = ammo;
        if (hitData == null) return;
        m_damage = hitData.m_damage;
        m_attackForce = hitData.m_pushForce;
        if (hitData.m_skill != null) m_skill = hitData.m_skill;
        if (hitData.m_skillRaiseAmount > 0f) m_raiseSkillAmount = hitData.m_skillRaiseAmount;
    }

    /// <summary>Its owner only when it may hit its owner; a character not the owner's enemy only when it may hit friends.</summary>
    public bool IsValidTarget(IDestructible destr)
    {
        if (!(destr is Character character)) return true;
        if (m_owner != null && character == m_owner) return m_hitOwner;
        if (m_owner != null && !m_hitFriendly && !BaseAI.IsEnemy(m_owner, character)) return false;
        return !character.IsDead();
    }

    /// <summary>
    /// The projectile strikes: the character it hit and every character within the area that it may hit take its
    /// damage, its owner's skill rises by what it hit, its spawn and item appear at the hit point, its status effect
    /// lands on those it hurt, and its hook is told. Only the first hit counts; then it is gone.
    /// </summary>
    public void OnHit(Collider collider, Vector3 hitPoint, bool water = false, Vector3 normal = default)
    {
        if (m_didHit) return;
        m_didHit = true;
        List<Character> hit = new List<Character>();
        Character target = collider != null ? collider.GetComponentInParent<Character>() : null;
        if (target != null && IsValidTarget(target)) hit.Add(target);
        if (m_aoe > 0f)
            foreach (Character c in Character.GetAllCharacters())
                if (!hit.Contains(c) && Vector3.Distance(c.transform.position, hitPoint) <= m_aoe && IsValidTarget(c)) hit.Add(c);
        foreach (Character c in hit)
        {
            HitData data = new HitData { m_damage = m_damage, m_point = hitPoint, m_pushForce = m_attackForce, m_dir = m_vel.normalized, m_skill = m_skill, m_ranged = true };
            data.SetAttacker(m_owner);
            if (data.GetTotalDamage() > 0f) c.Damage(data);
            if (m_statusEffectHash != 0) m_statusEffectsApplied++;
        }
        if (hit.Count > 0 && m_raiseSkillAmount > 0f && m_skill is Skills.SkillType skill) m_owner?.RaiseSkill(skill, m_raiseSkillAmount);
        if (m_spawnOnHit != null) UnityEngine.Object.Instantiate(m_spawnOnHit, hitPoint, Quaternion.identity);
        if (m_spawnItem is ItemDrop.ItemData item && item.m_dropPrefab != null) UnityEngine.Object.Instantiate(item.m_dropPrefab, hitPoint, Quaternion.identity);
        m_onHit?.Invoke(collider, hitPoint, water);
        Gone();
    }
}
