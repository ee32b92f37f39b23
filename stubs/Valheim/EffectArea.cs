// Stand-in for the game's EffectArea: EffectArea, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class EffectArea : MonoBehaviour { }

public partial class EffectArea
{
    public static object IsPointInsideArea(Vector3 position, object heat) {  return default; }
    [Flags] public enum Type { None = 0, Heat = 1, Fire = 2, PlayerBase = 4, Burning = 8, Teleport = 16, NoMonsters = 32, WarmCozyArea = 64, PrivateProperty = 128 }
}
