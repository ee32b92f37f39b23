// Stand-in for the game's SE_Rested: SE_Rested, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class SE_Rested : SE_Stats { }

public partial class SE_Rested
{
    public float m_baseTTL;
    public float m_TTLPerComfortLevel;
    public float m_ttl;
}
