// Stand-in for the Unity engine's Rigidbody: Rigidbody, with the members the mods call.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Rigidbody : Component { }
}

namespace UnityEngine
{
    public partial class Rigidbody
    {
        public void AddForce(object p0, object velocityChange) {  }
        public Vector3 centerOfMass;
        public Vector3 inertiaTensor;
        public Quaternion inertiaTensorRotation;
        public bool isKinematic;
        public Vector3 linearVelocity;
        public float mass;
        public bool useGravity;
        public Vector3 worldCenterOfMass;
    }
}
