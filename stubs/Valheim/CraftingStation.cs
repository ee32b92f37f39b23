// Stand-in for the game's CraftingStation: CraftingStation, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class CraftingStation : MonoBehaviour { }

public partial class CraftingStation
{
    /// <summary>The extensions in reach of the station (each one counts once).</summary>
    public int GetExtentionCount(bool checkExtensions = true)
    {
        int count = 0;
        foreach (StationExtension e in UnityEngine.Object.FindObjectsOfType<StationExtension>())
            if (Vector3.Distance(e.transform.position, transform.position) <= e.m_maxStationDistance) count++;
        return count;
    }
    /// <summary>1, plus one for each extension in reach.</summary>
    public int GetLevel(bool checkExtensions = true) => 1 + (checkExtensions ? GetExtentionCount(true) : 0);
    /// <summary>Whether a station of that name stands within build range of the position.</summary>
    public static bool HaveBuildStationInRange(object name, Vector3 position)
    {
        foreach (CraftingStation station in UnityEngine.Object.FindObjectsOfType<CraftingStation>())
            if (Equals(station.m_name, name) && Vector3.Distance(station.transform.position, position) <= BuildRange) return true;
        return false;
    }
    /// <summary>How far from a station its pieces can be built (the stand-in's stations share one range).</summary>
    private const float BuildRange = 20f;
    public bool InUseDistance(Humanoid human) => Vector3.Distance(human.transform.position, transform.position) < m_useDistance;
    public float m_useDistance = 2f;
    public EffectList m_craftItemDoneEffects;
    public bool m_craftRequireFire;
    public string m_name;
    public bool m_upgrader;
}
