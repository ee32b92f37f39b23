// Stand-in for the Unity engine's UnityEngine.Rendering.ShadowCastingMode: ShadowCastingMode, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
