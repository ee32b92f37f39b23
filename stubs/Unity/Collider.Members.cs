// Stand-in for the Unity engine's UnityEngine.Collider: more of its members, as the mods call them.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine
{
    public partial class Collider
    {
        public object attachedRigidbody;
        /// <summary>The world box the collider fills: a point at its object for a plain collider.</summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        public bool isTrigger;
    }
}
