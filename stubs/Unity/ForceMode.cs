// Stand-in for the Unity engine's ForceMode: ForceMode, with the members the mods call.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
}
