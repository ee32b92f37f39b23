// Stand-in for the game's SEMan: SEMan, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class SEMan { }

public partial class SEMan
{
    public static object AddStatusEffect;
    public static object ModifyEitrRegen;
    public static object ModifyHealthRegen;
    public static object s_statusEffectWet;
}
