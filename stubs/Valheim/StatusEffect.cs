// Stand-in for the game's StatusEffect: StatusEffect, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class StatusEffect : ScriptableObject { }

public partial class StatusEffect
{
    public Character m_character;
    public int NameHash() => name.GetStableHashCode();
    public virtual void ModifyHealthRegen(ref float regenMultiplier) { }
    public virtual void ModifyEitrRegen(ref float eitrMultiplier) { }
    public virtual void ModifySwimStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
}
