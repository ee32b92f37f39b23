// Stand-in for the game's Floating: Floating, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Floating : MonoBehaviour { }

public partial class Floating
{
    /// <summary>The water's surface: the stand-in's world has one water, the sea (ZoneSystem.m_waterLevel), with no waves.</summary>
    public static float GetLiquidLevel(Vector3 p0, float p1 = default, object water = default) => ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : SeaLevel;
    public static float GetWaterLevel(Vector3 centre, ref WaterVolume water) => GetLiquidLevel(centre);
    /// <summary>The sea's level where no zone system holds it (ZoneSystem.m_waterLevel's own).</summary>
    private const float SeaLevel = -10f;
}
