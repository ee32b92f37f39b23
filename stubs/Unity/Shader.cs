// Stand-in for the Unity engine's Shader: Shader, with the members the mods call.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Shader : Object { }
}

namespace UnityEngine
{
    public partial class Shader
    {
        public static Shader Find(string p0) => Builtin(p0);
        public static int PropertyToID(string p0) {  return default; }
    }
}
