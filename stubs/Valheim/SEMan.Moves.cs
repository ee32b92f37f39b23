// Stand-in for the game's status effects on moving: an SE_Stats changes a character's speed, run and jump stamina,
// jump, stamina regen and how much it carries; an effect can be taken off again.
using UnityEngine;

public partial class SE_Stats
{
    public float m_jumpStaminaUseModifier;
    public Vector3 m_jumpModifier;
    public float m_addMaxCarryWeight;
}

public partial class SEMan
{
    /// <summary>
    /// The quiet flag is ignored here and matching effects are only dropped from the list, while
    /// the game also stops each effect before removing it.
    /// </summary>
    public void RemoveStatusEffect(int nameHash, bool quiet = false) => m_statusEffects.RemoveAll(e => e.NameHash() == nameHash);

    public void ApplyStatusEffectSpeedMods(ref float speed, Vector3 dir)
    {
        float baseSpeed = speed;
        foreach (StatusEffect e in m_statusEffects) if (e is SE_Stats s) s.ModifySpeed(baseSpeed, ref speed);
    }

    public void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir)
    {
        foreach (StatusEffect e in m_statusEffects) if (e is SE_Stats s) s.ModifyRunStaminaDrain(baseDrain, ref drain);
    }

    public void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true)
    {
        foreach (StatusEffect e in m_statusEffects) if (e is SE_Stats s) staminaUse += baseStaminaUse * s.m_jumpStaminaUseModifier;
        if (minZero && staminaUse < 0f) staminaUse = 0f;
    }

    public void ApplyStatusEffectJumpMods(ref Vector3 jump)
    {
        Vector3 baseJump = jump;
        foreach (StatusEffect e in m_statusEffects) if (e is SE_Stats s) jump += Vector3.Scale(baseJump, s.m_jumpModifier);
    }

    public void ModifyStaminaRegen(ref float staminaRegen)
    {
        foreach (StatusEffect e in m_statusEffects) if (e is SE_Stats s) s.ModifyStaminaRegen(ref staminaRegen);
    }

    public void ModifyMaxCarryWeight(float baseLimit, ref float limit)
    {
        foreach (StatusEffect e in m_statusEffects) if (e is SE_Stats s) limit += s.m_addMaxCarryWeight;
    }
}
