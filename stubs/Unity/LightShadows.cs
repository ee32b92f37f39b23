// Stand-in for the Unity engine's LightShadows: LightShadows, with the members the mods call.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum LightShadows { None, Hard, Soft }
}
