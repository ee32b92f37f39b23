// Stand-in for the game's TerrainOp: more of its members, as the mods call them.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class TerrainOp
{
    public partial class Settings
    {
        public float m_levelOffset;
        public float m_smoothPower;
        public bool m_square;
    }
}

public partial class TerrainOp
{
    public object m_spawnOnPlaced;
}
