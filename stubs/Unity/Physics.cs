// Stand-in for the Unity engine's Collider: a shape on an object that the stand-in's hover test
// looks for; there is no simulation.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }
}
