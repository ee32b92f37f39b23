// Stand-in for the Unity engine's MeshRenderer: MeshRenderer, with the members the mods call.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class MeshRenderer : Renderer { }
}

namespace UnityEngine
{
    public partial class MeshRenderer
    {
        public bool receiveShadows;
        public object shadowCastingMode;
    }
}
