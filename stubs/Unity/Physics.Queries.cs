// Stand-in for the Unity engine's Physics queries (Raycast, overlaps): there is no simulation; a query looks
// through the colliders of the scene.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Physics
    {
    }
}
