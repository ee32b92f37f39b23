// Stand-in for the game's Fireplace: Fireplace, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Fireplace : MonoBehaviour { }

public partial class Fireplace
{
    public float m_checkTerrainOffset;
    public float m_coverCheckOffset;
    public bool m_disableCoverCheck;
    public float m_maxFuel = 10f;
    public SmokeSpawner m_smokeSpawner;
}
