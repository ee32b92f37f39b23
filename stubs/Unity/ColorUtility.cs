// Stand-in for the Unity engine's ColorUtility: ColorUtility, with the members the mods call.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class ColorUtility { }
}

namespace UnityEngine
{
    public static partial class ColorUtility
    {
        public static object ToHtmlStringRGB(Color colour) { Color32 c = colour; return c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2"); }
    }
}
