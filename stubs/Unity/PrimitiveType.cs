// Stand-in for the Unity engine's PrimitiveType: PrimitiveType, with the members the mods call.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
}
