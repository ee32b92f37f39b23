// Stand-in for the game's ZDOMan: more of its members, as the mods call them.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZDOMan
{
    public List<ZDO> GetPortalList() { List<ZDO> found = new List<ZDO>(); int index = 0; while (!GetAllZDOsWithPrefabIterative("portal_wood", found, ref index)) { } return found; }
}
