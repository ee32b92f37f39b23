// Stand-in for the game's SEMan: the methods the mods hook with Harmony, with the parameter names the patches inject.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class SEMan
{
    public void ModifyEitrRegen(ref float eitrMultiplier)
    {
        foreach (StatusEffect effect in m_statusEffects) effect.ModifyEitrRegen(ref eitrMultiplier);
    }

    /// <summary>Adds a copy of the effect to the character (an effect already there is kept); returns the one in use.</summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short p4 = 0)
    {
        StatusEffect had = m_statusEffects.Find(e => e.NameHash() == statusEffect.NameHash());
        if (had != null) return had;
        StatusEffect effect = UnityEngine.Object.Instantiate(statusEffect);
        effect.name = statusEffect.name;
        effect.m_character = m_character;
        m_statusEffects.Add(effect);
        return effect;
    }
}
