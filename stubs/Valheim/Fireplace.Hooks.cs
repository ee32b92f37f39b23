// Stand-in for the game's Fireplace: the methods the mods hook with Harmony, with the parameter names the patches inject.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Fireplace
{
    public void CheckUnderTerrain()
    {
        m_blocked = false;
        Vector3 position = transform.position;
        if (Heightmap.GetHeight(position, out float terrain) && terrain > position.y + m_checkTerrainOffset) { m_blocked = true; return; }
        if (m_disableCoverCheck) return;
        int solid = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
        if (Physics.Raycast(position + Vector3.up * m_coverCheckOffset, Vector3.up, 0.5f, solid)) m_blocked = true;
        else if (m_smokeSpawner != null && m_smokeSpawner.IsBlocked()) m_blocked = true;
    }
}
