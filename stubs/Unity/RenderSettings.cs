// Stand-in for the Unity engine's RenderSettings: RenderSettings, with the members the mods call.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class RenderSettings { }
}

namespace UnityEngine
{
    public static partial class RenderSettings
    {
        public static Color fogColor;
        public static float fogDensity;
    }
}
