// Stand-in for the Unity engine's Matrix4x4: Matrix4x4, with the members the mods call.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial struct Matrix4x4 { }
}

namespace UnityEngine
{
    public partial struct Matrix4x4
    {
        public Vector3 GetColumn(int p0) {  return default; }
        public Vector3 lossyScale;
        public Quaternion rotation;
    }
}
