// Stand-in for the game's SEMan: a character's status effects, which scale its regen and its swim stamina use.
using System.Collections.Generic;

public partial class SEMan
{
    public static readonly int s_statusEffectWet = "Wet".GetStableHashCode();
    private readonly Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character) { m_character = character; }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
    public bool HaveStatusEffect(int nameHash) => m_statusEffects.Exists(e => e.NameHash() == nameHash);

    public void ModifyHealthRegen(ref float regenMultiplier)
    {
        foreach (StatusEffect effect in m_statusEffects) effect.ModifyHealthRegen(ref regenMultiplier);
    }
}

public partial class SEMan
{
    /// <summary>
    /// This stub leaves the cost unchanged, while the game lets each status effect adjust it.
    /// </summary>
    public void ModifyAttackStaminaUsage(float cost, ref float cost1, bool p2) {  }
    public void ModifySwimStaminaUsage(float drain, ref float drain1, bool p2)
    {
        foreach (StatusEffect effect in m_statusEffects) effect.ModifySwimStaminaUsage(drain, ref drain1);
    }
}
