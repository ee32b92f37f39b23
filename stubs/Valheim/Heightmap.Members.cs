// Stand-in for the game's Heightmap: more of its members, as the mods call them.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Heightmap
{
    public bool HaveQueuedRebuild() {  return default; }
    /// <summary>The ground height under a point, from the zone system.</summary>
    public static bool GetHeight(Vector3 point, out float height)
    {
        height = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(point) : 0f;
        return ZoneSystem.instance != null;
    }
    public void WorldToVertex(Vector3 position, out int cx, out int cy) { cx = default; cy = default; }
}
