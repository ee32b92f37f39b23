// Stand-in for the Unity engine's TrailRenderer: TrailRenderer, with the members the mods call.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class TrailRenderer : Renderer { }
}
