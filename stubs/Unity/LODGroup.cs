// Stand-in for the Unity engine's LODGroup: LODGroup, with the members the mods call.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class LODGroup : Component { }
}

namespace UnityEngine
{
    public partial class LODGroup
    {
        public LOD[] GetLODs() { return new LOD[0]; }
    }
}
