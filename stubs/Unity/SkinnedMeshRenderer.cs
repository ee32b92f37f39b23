// Stand-in for the Unity engine's SkinnedMeshRenderer: SkinnedMeshRenderer, with the members the mods call.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class SkinnedMeshRenderer : Renderer { }
}
