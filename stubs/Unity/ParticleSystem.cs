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
        public UnityEngine.ParticleSystem.EmissionModule emission = new UnityEngine.ParticleSystem.EmissionModule();
        public UnityEngine.ParticleSystem.MainModule main = new UnityEngine.ParticleSystem.MainModule();
        /// <summary>
        /// Does nothing here, while Unity starts the system playing, and with the argument true its
        /// child systems as well.
        /// </summary>
        public void Play(bool p0) {  }
        public void Stop(bool p0, object stopEmitting) {  }
    }
}

namespace UnityEngine
{
    public partial class ParticleSystem
    {
        public partial class MainModule { }
        public partial class EmissionModule { }
    }
}

namespace UnityEngine
{
    public partial class ParticleSystem
    {
        public partial class EmissionModule
        {
            public bool enabled;
            public float rateOverDistanceMultiplier;
            public float rateOverTimeMultiplier;
        }
    }
}

namespace UnityEngine
{
    public partial class ParticleSystem
    {
        public partial class MainModule
        {
            public bool loop;
            public float maxParticles;
            public float startSizeMultiplier;
        }
    }
}
