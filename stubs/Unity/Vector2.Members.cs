// Stand-in for the Unity engine's UnityEngine.Vector2: more of its members, as the mods call them.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine
{
    public partial struct Vector2
    {
        public static UnityEngine.Vector2 Scale(object delta, Vector2 axis) { Vector2 a = delta is Vector3 v3 ? (Vector2)v3 : (Vector2)delta; return new Vector2(a.x * axis.x, a.y * axis.y); }
    }
}
