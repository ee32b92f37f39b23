// Stand-in for the Unity engine's ParticleSystem: ParticleSystem, with the members the mods call.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class ParticleSystem : Component { }
}

namespace UnityEngine
{
    public partial class ParticleSystem
    {
        public object emission;
        public object main;
        public void Play(bool p0) {  }
        public void Stop(bool p0, object stopEmitting) {  }
    }
}
