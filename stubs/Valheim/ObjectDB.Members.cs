// Stand-in for the game's ObjectDB: more of its members, as the mods call them.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ObjectDB
{
    public object m_StatusEffects;
    public object m_terrainOps;
}
