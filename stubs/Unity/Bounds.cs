// Stand-in for the Unity engine's Bounds: Bounds, with the members the mods call.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial struct Bounds { }
}

namespace UnityEngine
{
    public partial struct Bounds
    {
        public Vector3 center;
        public void Encapsulate(Vector3 bounds) {  }
        public Vector3 extents;
        public object max;
        public object min;
        public Vector3 size;
    }
}
