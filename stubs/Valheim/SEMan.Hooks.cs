// Stand-in for the game's SEMan: the methods the mods hook with Harmony, with the parameter names the patches inject.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class SEMan
{
    public void ModifyEitrRegen(float eitrMultiplier) { }
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool p1, int p2, float p3, short p4) => default;
}
