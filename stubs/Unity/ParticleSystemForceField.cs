// Stand-in for the Unity engine's ParticleSystemForceField: ParticleSystemForceField, with the members the mods call.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class ParticleSystemForceField : Behaviour { }
}

namespace UnityEngine
{
    public partial class ParticleSystemForceField
    {
        public float endRange;
    }
}
