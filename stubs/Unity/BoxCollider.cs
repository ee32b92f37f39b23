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
        public Vector3 size = Vector3.one;
        /// <summary>The box in the world (turning is left out: an upright box).</summary>
        public override Bounds bounds => new Bounds(transform.position + Vector3.Scale(center, transform.lossyScale), Vector3.Scale(size, transform.lossyScale));
    }
}
