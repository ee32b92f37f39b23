// Stand-in for the Unity engine's SphereCollider: SphereCollider, with the members the mods call.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class SphereCollider : Collider { }
}

namespace UnityEngine
{
    public partial class SphereCollider
    {
        public Vector3 center;
        public float radius;
    }
}
