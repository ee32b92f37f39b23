// Stand-in for the game's EffectArea: EffectArea, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class EffectArea : MonoBehaviour { }

public partial class EffectArea
{
    public static object IsPointInsideArea(Vector3 position, object heat) {  return default; }
    public static object Type;
}
