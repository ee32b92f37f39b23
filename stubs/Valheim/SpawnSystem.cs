// Stand-in for the game's SpawnSystem: SpawnSystem, with the members the mods call; it counts the creatures of a kind round a point.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class SpawnSystem : MonoBehaviour { }

public partial class SpawnSystem
{
    /// <summary>The living creatures of this prefab within the range of the position.</summary>
    public static int GetNrOfInstances(GameObject prefab, Vector3 position, float totalCheckRange, bool p3, bool p4)
    {
        string name = Utils.GetPrefabName(prefab);
        int count = 0;
        foreach (Character c in Character.GetAllCharacters())
            if (c != null && !c.IsDead() && Utils.GetPrefabName(c.gameObject) == name && Vector3.Distance(c.transform.position, position) <= totalCheckRange) count++;
        return count;
    }
    public static bool m_nospawn;
}
