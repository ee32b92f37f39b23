// Stand-in for the game's SE_Stats: SE_Stats, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class SE_Stats : StatusEffect { }

public partial class SE_Stats
{
    public object m_icon;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
    public object m_name;
    public object m_speedModifier;
    public object m_tooltip;
}
