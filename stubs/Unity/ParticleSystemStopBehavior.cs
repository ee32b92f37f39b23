// Stand-in for the Unity engine's ParticleSystemStopBehavior: ParticleSystemStopBehavior, with the members the mods call.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
}
