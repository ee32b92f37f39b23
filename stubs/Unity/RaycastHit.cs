// Stand-in for the Unity engine's RaycastHit: RaycastHit, with the members the mods call.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial struct RaycastHit { }
}

namespace UnityEngine
{
    public partial struct RaycastHit
    {
        public Collider collider;
        public Vector3 point;
        public Vector3 normal;
        public float distance;
    }
}
