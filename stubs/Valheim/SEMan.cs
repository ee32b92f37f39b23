// Stand-in for the game's SEMan: SEMan, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class SEMan { }

public partial class SEMan
{
    public void ModifyHealthRegen(ref float regenMultiplier) { }
    public static object s_statusEffectWet;
}

public partial class SEMan
{
    public void ModifyAttackStaminaUsage(float cost, ref float cost1, bool p2) {  }
    public void ModifySwimStaminaUsage(float drain, ref float drain1, bool p2) {  }
}
