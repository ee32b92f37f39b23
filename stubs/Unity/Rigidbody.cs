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
        /// <summary>Changes the body's velocity: an impulse or a force by the mass, a velocity change or an acceleration as is (a force and an acceleration over one physics step).</summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            float perMass = mass > 0f ? 1f / mass : 1f;
            switch (mode)
            {
                case ForceMode.Impulse: linearVelocity += force * perMass; break;
                case ForceMode.VelocityChange: linearVelocity += force; break;
                case ForceMode.Acceleration: linearVelocity += force * Time.fixedDeltaTime; break;
                default: linearVelocity += force * (perMass * Time.fixedDeltaTime); break;
            }
        }
        public Vector3 centerOfMass;
        public Vector3 inertiaTensor;
        public Quaternion inertiaTensorRotation;
        public bool isKinematic;
        public Vector3 linearVelocity;
        public float mass;
        public bool useGravity;
        /// <summary>The centre of mass in the world: the local one turned and moved with the body.</summary>
        public Vector3 worldCenterOfMass => transform.position + transform.rotation * centerOfMass;
    }
}
