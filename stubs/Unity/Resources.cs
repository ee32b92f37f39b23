// Stand-in for the Unity engine's Resources: Resources, with the members the mods call.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Resources { }
}

namespace UnityEngine
{
    public static partial class Resources
    {
        public static Font[] FindObjectsOfTypeAll<T>() { return new Font[0]; }
        public static Font GetBuiltinResource<T>(string builtinName) {  return default; }
    }
}
