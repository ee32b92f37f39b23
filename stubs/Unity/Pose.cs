// Stand-in for the Unity engine's Pose: Pose, with the members the mods call.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial struct Pose { }
}

namespace UnityEngine
{
    public partial struct Pose
    {
        public Vector3 position;
        public Quaternion rotation;
        public Pose(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
    }
}
