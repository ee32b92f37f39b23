// Stand-in for the Unity engine's UnityEngine.Transform: more of its members, as the mods call them.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine
{
    public partial class Transform
    {
        public Matrix4x4 localToWorldMatrix;
        public Matrix4x4 worldToLocalMatrix;
    }
}
