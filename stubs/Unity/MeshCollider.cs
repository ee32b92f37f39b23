// Stand-in for the Unity engine's MeshCollider: MeshCollider, with the members the mods call.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class MeshCollider : Collider { }
}

namespace UnityEngine
{
    public partial class MeshCollider
    {
        public Mesh sharedMesh;
    }
}
