// Stand-in for the game's ZoneSystem: more of its members, as the mods call them.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZoneSystem
{
    public float GetGroundHeight(Vector3 at) => WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(at.x, at.z) : 0f;
    /// <summary>
    /// Always true and reads the world generator's height (0 without one); the game's version casts
    /// a ray at loaded terrain and returns false when it misses.
    /// </summary>
    public bool GetGroundHeight(Vector3 at, out float ground) { ground = GetGroundHeight(at); return true; }
    public bool GetGlobalKey(GlobalKeys key) => GetGlobalKey(key.ToString());
    public bool GetSolidHeight(Vector3 at, out float solid) { solid = GetGroundHeight(at); return true; }
    public bool IsZoneLoaded(Vector3 centre) => m_zones.TryGetValue(GetZone(centre), out GameObject ground) && ground != null;
    public bool LocationsGenerated;
    public Dictionary<Vector2s, ZoneSystem.LocationInstance> m_locationInstances = new Dictionary<Vector2s, ZoneSystem.LocationInstance>();
    public List<ZoneSystem.ZoneLocation> m_locations = new List<ZoneSystem.ZoneLocation>();
    /// <summary>The sea: the stand-in's land lies flat at 0, ten metres above it.</summary>
    public float m_waterLevel = -10f;
}

public partial class ZoneSystem
{
    public partial class ZoneLocation
    {
        public float m_exteriorRadius;
        public float m_maxAltitude;
        public float m_maxDistance;
        public float m_maxTerrainDelta;
        public float m_minAltitude;
        public float m_minDistance;
        public float m_minTerrainDelta;
    }
}
