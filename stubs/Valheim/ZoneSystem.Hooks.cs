// Stand-in for the game's ZoneSystem: the methods the mods hook with Harmony, with the parameter names the patches inject.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZoneSystem
{
    public static void PlaceLocations() { }
}

public partial class ZoneSystem
{
    /// <summary>Places one location's instances a time slice at a time; the stand-in's world has them placed up front.</summary>
    private System.Collections.IEnumerator GenerateLocationsTimeSliced(ZoneLocation location, System.Diagnostics.Stopwatch timeSliceStopwatch, ZPackage iterationsPkg)
    {
        if (location == null) yield break;
        yield return null;
    }
}
