// Stand-in for the Unity engine's Light: Light, with the members the mods call.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Light : Behaviour { }
}

namespace UnityEngine
{
    public partial class Light
    {
        public Color color;
        public float intensity;
        public float range;
        public object shadows;
        public object type;
    }
}
