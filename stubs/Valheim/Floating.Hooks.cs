// Stand-in for the game's Floating: the methods the mods hook with Harmony, with the parameter names the patches inject.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Floating
{
    /// <summary>The owner keeps the object at the water level while its collider is in the water.</summary>
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        Bounds bounds = m_collider.bounds;
        float level = GetWaterLevel(bounds.center, ref s_noWater) + m_waterLevelOffset;
        if (bounds.min.y < level) transform.position += Vector3.up * (level - bounds.min.y);
    }
}
