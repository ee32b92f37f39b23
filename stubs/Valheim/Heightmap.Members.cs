// Stand-in for the game's Heightmap: more of its members, as the mods call them.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Heightmap
{
    public bool HaveQueuedRebuild() {  return default; }
    /// <summary>The ground height under a point, from the zone system, plus the terrain's change there.</summary>
    public static bool GetHeight(Vector3 point, out float height)
    {
        height = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(point) : 0f;
        // Where a terrain compiler changed the ground, its change is added.
        Heightmap map = FindHeightmap(point);
        if (map != null) { map.WorldToVertex(point, out int x, out int y); height += map.GetHeight(x, y); }
        return ZoneSystem.instance != null;
    }
    /// <summary>The vertex nearest the point.</summary>
    public void WorldToVertex(Vector3 position, out int cx, out int cy)
    {
        Vector3 local = position - Origin;
        cx = Mathf.RoundToInt(local.x / m_scale);
        cy = Mathf.RoundToInt(local.z / m_scale);
    }
}
