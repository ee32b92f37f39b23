// Stand-in for the Unity engine's CapsuleCollider: CapsuleCollider, with the members the mods call.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class CapsuleCollider : Collider { }
}

namespace UnityEngine
{
    public partial class CapsuleCollider
    {
        public Vector3 center;
        public int direction = 1;
        public float height;
        public float radius;
    }
}
