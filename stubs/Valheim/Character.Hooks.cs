// Stand-in for the game's Character: the methods the mods hook with Harmony, with the parameter names the patches inject.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Character
{
    private float m_baseHealth = -1f;

    /// <summary>Max health from the prefab's own health (the stand-in has no levels); a creature at full health stays full.</summary>
    public void SetupMaxHealth()
    {
        if (m_baseHealth < 0f) m_baseHealth = m_health;
        bool full = GetHealth() >= GetMaxHealth();
        SetMaxHealth(m_baseHealth);
        if (full) SetHealth(GetMaxHealth());
    }

    /// <summary>A hit arriving at the owner: applied.</summary>
    public void RPC_Damage(long sender, HitData hit) => ApplyDamage(hit, true, true, HitData.DamageModifier.Normal);
    /// <summary>Creatures have no hover text of their own (a tame one's comes from Tameable).</summary>
    public string GetHoverText() => "";
}
