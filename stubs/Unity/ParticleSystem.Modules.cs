// Stand-in for the Unity engine's ParticleSystem modules: each system has its own (a copy of a system gets copies).
using System;

namespace UnityEngine
{
    public partial class ParticleSystem
    {
        [Serializable] public partial class MainModule { }
        [Serializable] public partial class EmissionModule { }
    }
}
