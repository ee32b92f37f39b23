// Stand-in for the game's Attack: Attack, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Attack { }

public partial class Attack
{
    /// <summary>
    /// Both arguments are ignored and m_attackEitr comes back unchanged, whereas the game lowers
    /// the cost with the wielder's skill.
    /// </summary>
    public float GetAttackEitr(Player player, ItemDrop.ItemData weapon) => m_attackEitr;
    public float m_attackEitr;
    public GameObject m_attackProjectile;
    public float m_attackStamina;
    public AnimationCurve m_drawVelocityCurve;
    public bool m_isHomeItem;
    public float m_projectileAccuracy;
    public float m_projectileAccuracyMin;
    public float m_projectileVel;
    public float m_projectileVelMin;
    public DestructibleType m_resetChainIfHit;
    public Attack Clone() => (Attack)MemberwiseClone();
    public GameObject m_spawnOnTrigger;
    public float m_staminaReturnPerMissingHP;
}

public partial class Attack
{
    public bool m_bowDraw;
    public string m_drawAnimationState;
    public bool m_useCharacterFacingYAim;
}
