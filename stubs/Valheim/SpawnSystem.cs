// Stand-in for the game's SpawnSystem: SpawnSystem, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class SpawnSystem : MonoBehaviour { }

public partial class SpawnSystem
{
    public static int GetNrOfInstances(GameObject prefab, Vector3 position, object totalCheckRange, bool p3, bool p4) {  return default; }
    public static bool m_nospawn;
}
