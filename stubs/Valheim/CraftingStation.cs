// Stand-in for the game's CraftingStation: CraftingStation, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class CraftingStation : MonoBehaviour { }

public partial class CraftingStation
{
    public object GetExtentionCount(bool p0) {  return default; }
    public int GetLevel(bool p0) {  return default; }
    public static bool HaveBuildStationInRange(object name, Vector3 position) {  return default; }
    public bool InUseDistance(Player localPlayer) {  return default; }
    public EffectList m_craftItemDoneEffects;
    public bool m_craftRequireFire;
    public string m_name;
    public bool m_upgrader;
}
