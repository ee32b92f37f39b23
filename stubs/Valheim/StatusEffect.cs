// Stand-in for the game's StatusEffect: StatusEffect, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class StatusEffect : ScriptableObject { }

public partial class StatusEffect
{
    public Character m_character;
    public object NameHash() {  return default; }
}
