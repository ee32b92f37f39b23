// Stand-in for the game's Humanoid: more of its members, as the mods call them.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Humanoid
{
    public Vector3 GetAimDir(Vector3 from) => transform.forward;
    public ZSyncAnimation GetZAnim() => GetComponent<ZSyncAnimation>();
    public override bool InAttack() => m_currentAttack != null && !m_currentAttack.IsDone();
    public EffectList m_consumeItemEffects;
    public object m_unarmedWeapon;
    public void SetLookDir(Vector3 normalized) {  }
}
