// Stand-in for the game's ZDOMan: more of its members, as the mods call them.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZDOMan
{
    public void FindSectorObjects(Vector2s p0, SimulationDistance anyPrefab, List<ZDO> nearSector, object p3) {  }
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> found, ref int index) {  return default; }
    public object GetPortalList() {  return default; }
}
