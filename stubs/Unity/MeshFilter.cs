// Stand-in for the Unity engine's MeshFilter: MeshFilter, with the members the mods call.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class MeshFilter : Component { }
}

namespace UnityEngine
{
    public partial class MeshFilter
    {
        public Mesh sharedMesh;
    }
}
