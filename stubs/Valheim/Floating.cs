// Stand-in for the game's Floating: Floating, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Floating : MonoBehaviour { }

public partial class Floating
{
    public static float GetLiquidLevel(Vector3 p0, float p1 = default, object water = default) {  return default; }
    public static float GetWaterLevel(Vector3 centre, ref WaterVolume water) {  return default; }
}
