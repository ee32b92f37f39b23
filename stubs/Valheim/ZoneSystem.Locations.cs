// Stand-in for the game's ZoneSystem location placing: the locations a world is given (m_locations) get their spots
// when a server runs its world (GenerateLocations, each location through GenerateLocationsTimeSliced; a world started
// again finds the same spots from the same seed), and an instance is put up when the ground of its zone is first made
// (PlaceLocations). The world's save keeps the zones whose content was made, so a world started again does not put up
// their locations twice.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using UnityEngine;

public partial class ZoneSystem
{
    private readonly HashSet<Vector2s> m_generatedZones = new HashSet<Vector2s>();

    /// <summary>Finds spots for every location the world has, in the list's order.</summary>
    public void GenerateLocations()
    {
        Stopwatch watch = Stopwatch.StartNew();
        foreach (ZoneLocation location in m_locations.ToArray())
        {
            System.Collections.IEnumerator step = GenerateLocationsTimeSliced(location, watch, new ZPackage());
            while (step.MoveNext()) { }
        }
        LocationsGenerated = true;
    }

    /// <summary>A server's world gets its locations on its first frame with the content registered.</summary>
    private void GenerateLocationsIfNeeded()
    {
        if (LocationsGenerated || ZNet.instance == null || !ZNet.instance.IsServer()) return;
        GenerateLocations();
    }

    private void RegisterLocation(ZoneLocation location, Vector3 pos, bool generated)
    {
        m_locationInstances[GetZone(pos)] = new LocationInstance { m_location = location, m_position = pos, m_placed = generated };
    }

    private bool IsZoneGenerated(Vector2s zoneID) => m_generatedZones.Contains(zoneID);

    internal void SaveZones(BinaryWriter writer)
    {
        writer.Write(m_generatedZones.Count);
        foreach (Vector2s zone in m_generatedZones) { writer.Write(zone.x); writer.Write(zone.y); }
    }

    internal void LoadZones(BinaryReader reader)
    {
        for (int count = reader.ReadInt32(); count > 0; count--) m_generatedZones.Add(new Vector2s(reader.ReadInt16(), reader.ReadInt16()));
    }

    /// <summary>Where the location of that name stands, put up or not (its icon shows always).</summary>
    public bool GetLocationIcon(string name, out Vector3 pos)
    {
        foreach (LocationInstance instance in m_locationInstances.Values)
            if (instance.m_location != null && instance.m_location.m_prefabName == name)
            {
                pos = instance.m_position;
                return true;
            }
        pos = Vector3.zero;
        return false;
    }
}
