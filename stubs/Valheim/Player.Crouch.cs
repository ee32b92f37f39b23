// Stand-in for the game's Player body and crouching: the player's upright capsule (1.85 m tall, 0.4 m radius, feet
// at the transform) and its rigid body, and the crouch key ("Crouch") toggling m_crouchToggled each fixed step, as the controls do.
using System;
using UnityEngine;

public partial class Player
{
    private bool m_crouchToggled;

    /// <summary>The local player's capsule and rigid body, as the player prefab carries them.</summary>
    internal static void AddBody(GameObject go)
    {
        CapsuleCollider body = go.AddComponent<CapsuleCollider>();
        body.height = 1.85f;
        body.radius = 0.4f;
        body.center = new Vector3(0f, 0.925f, 0f);
        body.direction = 1;
        go.AddComponent<Rigidbody>();
    }

    private void UpdateCrouch()
    {
        if (this != m_localPlayer) return;
        if (ZInput.GetButtonDown("Crouch")) m_crouchToggled = !m_crouchToggled;
    }
}
