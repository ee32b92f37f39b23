// Stand-in for the game's Projectile: the methods the mods hook with Harmony, with the parameter names the patches inject.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Projectile
{
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo) { }
    public bool IsValidTarget(IDestructible destr) => default;
    /// <summary>
    /// The projectile strikes: the character it hit and every character within the area take its damage,
    /// its spawn and item appear at the hit point, its status effect lands on those it hurt. Only the
    /// first hit counts.
    /// </summary>
    public void OnHit(Collider collider, Vector3 hitPoint, bool water = false, Vector3 normal = default)
    {
        if (m_didHit) return;
        m_didHit = true;
        List<Character> hit = new List<Character>();
        Character target = collider != null ? collider.GetComponentInParent<Character>() : null;
        if (target != null) hit.Add(target);
        if (m_aoe > 0f)
            foreach (Character c in Character.GetAllCharacters())
                if (!hit.Contains(c) && Vector3.Distance(c.transform.position, hitPoint) <= m_aoe) hit.Add(c);
        foreach (Character c in hit)
        {
            HitData data = new HitData { m_damage = m_damage, m_point = hitPoint, m_pushForce = m_attackForce };
            if (data.GetTotalDamage() > 0f) c.Damage(data);
            if (m_statusEffectHash != 0) m_statusEffectsApplied++;
        }
        if (m_spawnOnHit != null) UnityEngine.Object.Instantiate(m_spawnOnHit, hitPoint, Quaternion.identity);
        if (m_spawnItem is ItemDrop.ItemData item && item.m_dropPrefab != null) UnityEngine.Object.Instantiate(item.m_dropPrefab, hitPoint, Quaternion.identity);
    }
}
