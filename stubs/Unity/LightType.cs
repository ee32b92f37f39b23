// Stand-in for the Unity engine's LightType: LightType, with the members the mods call.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum LightType { Spot, Directional, Point, Area }
}
