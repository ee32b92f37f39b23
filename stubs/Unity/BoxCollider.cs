// Stand-in for the Unity engine's BoxCollider: BoxCollider, with the members the mods call.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class BoxCollider : Collider { }
}

namespace UnityEngine
{
    public partial class BoxCollider
    {
        public Vector3 center;
        public bool isTrigger;
        public Vector3 size;
    }
}
