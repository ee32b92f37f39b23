// Stand-in for the game's SE_Stats: a status effect that changes speed, stamina regen, run drain and swim stamina use.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class SE_Stats : StatusEffect { }

public partial class SE_Stats
{
    public object m_icon;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
    public object m_name;
    public object m_speedModifier;
    public float m_staminaRegenMultiplier = 1f;
    public float m_runStaminaDrainModifier;
    public float m_healthRegenMultiplier = 1f;
    public float m_eitrRegenMultiplier = 1f;
    public object m_tooltip;
    public override void ModifyHealthRegen(ref float regenMultiplier) => regenMultiplier *= m_healthRegenMultiplier;
    public override void ModifyEitrRegen(ref float eitrMultiplier) => eitrMultiplier *= m_eitrRegenMultiplier;
    public float m_swimStaminaUseModifier;
    public override void ModifySwimStaminaUsage(float baseStaminaUse, ref float staminaUse) => staminaUse += baseStaminaUse * m_swimStaminaUseModifier;
}
