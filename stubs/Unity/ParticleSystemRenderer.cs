// Stand-in for the Unity engine's ParticleSystemRenderer: ParticleSystemRenderer, with the members the mods call.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class ParticleSystemRenderer : Renderer { }
}
