// Stand-in for the Unity engine's Material, Shader and MaterialPropertyBlock.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Material : Object
    {
    }
}
