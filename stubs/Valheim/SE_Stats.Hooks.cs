// Stand-in for the game's SE_Stats: the methods the mods hook with Harmony, with the parameter names the patches inject.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class SE_Stats
{
    public void ModifySpeed(float baseSpeed, ref float speed) => speed += baseSpeed * Convert.ToSingle(m_speedModifier ?? 0f);
    public void ModifyStaminaRegen(ref float staminaRegen) => staminaRegen *= m_staminaRegenMultiplier;
    public void ModifyRunStaminaDrain(float baseDrain, ref float drain) => drain += baseDrain * m_runStaminaDrainModifier;
}
