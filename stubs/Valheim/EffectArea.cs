// Stand-in for the game's EffectArea: EffectArea, with the members the mods call; the enabled areas (a fire's heat,
// a ward's ground) and which of them of a type holds a point, by the area's sphere or box collider.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class EffectArea : MonoBehaviour { }

public partial class EffectArea
{
    public Type m_type;
    private static readonly List<EffectArea> s_allAreas = new List<EffectArea>();

    private void OnEnable() { if (!s_allAreas.Contains(this)) s_allAreas.Add(this); }
    private void OnDisable() => s_allAreas.Remove(this);

    /// <summary>The first enabled area of the type that holds the point, or null.</summary>
    public static EffectArea IsPointInsideArea(Vector3 position, Type type)
    {
        foreach (EffectArea area in s_allAreas)
            if ((area.m_type & type) != 0 && area.Holds(position)) return area;
        return null;
    }

    private bool Holds(Vector3 position)
    {
        Collider shape = GetComponent<Collider>();
        if (shape is SphereCollider sphere) return Vector3.Distance(position, transform.position + sphere.center) <= sphere.radius;
        return shape != null && shape.bounds.Contains(position);
    }

    [Flags] public enum Type { None = 0, Heat = 1, Fire = 2, PlayerBase = 4, Burning = 8, Teleport = 16, NoMonsters = 32, WarmCozyArea = 64, PrivateProperty = 128 }
}
