// Stand-in for the Unity engine's LayerMask: LayerMask, with the members the mods call.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial struct LayerMask { }
}

namespace UnityEngine
{
    public partial struct LayerMask
    {
        /// <summary>
        /// Takes at most seven names, unlike Unity's params string array.
        /// </summary>
        public static int GetMask(string p0, string p1 = default, string p2 = default, string p3 = default, string p4 = default, string p5 = default, string p6 = default) => Mask(p0, p1, p2, p3, p4, p5, p6);
    }
}

namespace UnityEngine
{
    public partial struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };
    }
}
