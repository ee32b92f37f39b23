// Stand-in for the Unity engine's LOD: LOD, with the members the mods call.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial struct LOD { }
}

namespace UnityEngine
{
    public partial struct LOD
    {
        public Renderer[] renderers;
    }
}
