// Stand-in for the game's ZoneSystem: the methods the mods hook with Harmony, with the parameter names the patches inject.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZoneSystem
{
    /// <summary>Puts up the location instances waiting in a zone as its ground is made: each networked child of the location's prefab, turned with it.</summary>
    private void PlaceLocations(Vector2s zoneID)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || !m_locationInstances.TryGetValue(zoneID, out LocationInstance instance) || instance.m_placed) return;
        instance.m_placed = true;
        m_locationInstances[zoneID] = instance;
        GameObject prefab = instance.m_location?.m_prefab;
        if (prefab == null || ZNetScene.instance == null) return;
        Quaternion turn = Quaternion.Euler(0f, (instance.m_position.x * 31f + instance.m_position.z * 17f) % 360f, 0f);
        foreach (Transform child in prefab.transform)
        {
            GameObject net = ZNetScene.instance.GetPrefab(child.name);
            if (net == null || net.GetComponent<ZNetView>() == null) continue;
            Vector3 at = instance.m_position + turn * child.localPosition;
            at.y = GetGroundHeight(at);
            UnityEngine.Object.Instantiate(net, at, turn * child.localRotation);
        }
    }
}

public partial class ZoneSystem
{
    /// <summary>
    /// Finds spots for one location, a slice of tries at a time: seeded from the world and the location's name, inside its
    /// biome, distance and altitude, one per free zone, with the terrain delta the world generator gives held to the
    /// location's range; each spot is registered until the quantity is reached.
    /// </summary>
    private System.Collections.IEnumerator GenerateLocationsTimeSliced(ZoneLocation location, System.Diagnostics.Stopwatch timeSliceStopwatch, ZPackage iterationsPkg)
    {
        if (location == null || !location.m_enable || location.m_quantity <= 0) yield break;
        System.Random random = new System.Random((ZNet.m_worldName ?? "").GetStableHashCode() ^ (location.m_prefabName ?? "").GetStableHashCode());
        float max = location.m_maxDistance > 0f ? location.m_maxDistance : 10000f;
        int placed = 0;
        for (int tries = 0; tries < 20000 && placed < location.m_quantity; tries++)
        {
            if (tries % 500 == 499) yield return null;
            float angle = (float)(random.NextDouble() * Math.PI * 2.0);
            float distance = location.m_minDistance + (float)random.NextDouble() * (max - location.m_minDistance);
            Vector3 at = new Vector3(Mathf.Cos(angle) * distance, 0f, Mathf.Sin(angle) * distance);
            Vector2s zone = GetZone(at);
            at = GetZonePos(zone);
            if (m_locationInstances.ContainsKey(zone) || (location.m_biome != Heightmap.Biome.None && (Heightmap.FindBiome(at) & location.m_biome) == 0)) continue;
            float distanceFromCentre = Utils.LengthXZ(at);
            if (distanceFromCentre < location.m_minDistance || distanceFromCentre > max) continue;
            at.y = GetGroundHeight(at);
            float altitude = at.y - m_waterLevel;
            if ((location.m_minAltitude != 0f || location.m_maxAltitude != 0f) && (altitude < location.m_minAltitude || altitude > location.m_maxAltitude)) continue;
            if (WorldGenerator.instance != null)
            {
                WorldGenerator.instance.GetTerrainDelta(at, location.m_exteriorRadius, out float delta, out Vector3 _);
                if (delta > location.m_maxTerrainDelta || delta < location.m_minTerrainDelta) continue;
            }
            RegisterLocation(location, at, false);
            placed++;
        }
        iterationsPkg?.Write(placed);
    }
}
