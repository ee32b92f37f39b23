// Stand-in for the game's ObjectDB: more of its members, as the mods call them.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ObjectDB
{
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<TerrainOp> m_terrainOps = new List<TerrainOp>();
}
