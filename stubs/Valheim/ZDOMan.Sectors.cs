// Stand-in for the game's ZDOMan sectors: the world's objects listed by 64 m zone in m_objectsBySector (rebuilt
// once a frame from the objects' positions), the objects of a zone and the area around it, and the search for
// every object of a prefab, a slice of zones per call and the objects outside the zone grid last.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZDOMan
{
    private const float SectorSize = 64f;
    private const int SectorWidth = 256;
    private const int SectorsPerCall = 400;
    private static bool s_sectorsHooked;

    private List<ZDO>[] m_objectsBySector = NewSectors();
    private readonly List<ZDO> m_objectsOutsideSectors = new List<ZDO>();

    private static List<ZDO>[] NewSectors()
    {
        if (!s_sectorsHooked)
        {
            s_sectorsHooked = true;
            Engine.BeforeUpdate += () => instance?.RebuildSectors();
        }
        return new List<ZDO>[SectorWidth * SectorWidth];
    }


    private static int SectorIndex(Vector2s zone)
    {
        int x = zone.x + SectorWidth / 2, y = zone.y + SectorWidth / 2;
        return x < 0 || y < 0 || x >= SectorWidth || y >= SectorWidth ? -1 : y * SectorWidth + x;
    }

    /// <summary>Puts every object in the list of its zone, or in the outside list.</summary>
    public void RebuildSectors()
    {
        foreach (List<ZDO> sector in m_objectsBySector) sector?.Clear();
        m_objectsOutsideSectors.Clear();
        foreach (ZDO zdo in AllZDOs())
        {
            int at = SectorIndex(ZoneSystem.GetZone(zdo.GetPosition()));
            if (at < 0) { m_objectsOutsideSectors.Add(zdo); continue; }
            (m_objectsBySector[at] ??= new List<ZDO>()).Add(zdo);
        }
    }

    /// <summary>The objects of a zone and of the zones within the near distance of it; the far ring goes to the second list.</summary>
    public void FindSectorObjects(Vector2s sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects)
    {
        int reach = Math.Max(0, distance.m_near);
        int far = Math.Max(reach, distance.m_far);
        for (int dy = -far; dy <= far; dy++)
            for (int dx = -far; dx <= far; dx++)
            {
                bool near = Math.Abs(dx) <= reach && Math.Abs(dy) <= reach;
                if (!near && (!distance.m_includeFar || distantSectorObjects == null)) continue;
                int at = SectorIndex(new Vector2s(sector.x + dx, sector.y + dy));
                if (at < 0 || m_objectsBySector[at] == null) continue;
                (near ? sectorObjects : distantSectorObjects).AddRange(m_objectsBySector[at]);
            }
    }

    /// <summary>Adds the objects of that prefab, a slice of zones per call; true once the zones and the outside objects are done.</summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> found, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        int end = Math.Min(m_objectsBySector.Length, index + SectorsPerCall);
        for (; index < end; index++)
        {
            List<ZDO> sector = m_objectsBySector[index];
            if (sector == null) continue;
            foreach (ZDO zdo in sector) if (zdo.GetPrefab() == hash) found.Add(zdo);
        }
        if (index < m_objectsBySector.Length) return false;
        foreach (ZDO zdo in m_objectsOutsideSectors) if (zdo.GetPrefab() == hash) found.Add(zdo);
        return true;
    }
}
