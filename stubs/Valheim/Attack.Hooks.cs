// Stand-in for the game's Attack: the methods the mods hook with Harmony, with the parameter names the patches inject.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Attack
{
    /// <summary>The melee hit lands on what m_lastHitType names; a type in the reset mask ends the chain.</summary>
    public void DoMeleeAttack()
    {
        if (m_lastHitType != DestructibleType.None && (m_resetChainIfHit & m_lastHitType) != 0) m_chainContinues = false;
    }
}
