// Stand-in for the game's swim step: each fixed step a swimming character's body turns toward where it swims
// (the target velocity, level with the water), the water slows its rising or sinking, and the body then moves by
// its speed (the stand-in has no physics engine to move it). The move direction is set by the character's controls.
using UnityEngine;

public partial class Character
{
    /// <summary>How fast the water slows a body's rising or sinking, in m/s each second.</summary>
    private const float WaterDrag = 2f;

    /// <summary>Where the character moves, as its controls set it.</summary>
    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;

    /// <summary>One fixed step in the water: the swim step at the given swim speed, then the body moves.</summary>
    protected void UpdateWaterMotion(float swimSpeed, float dt)
    {
        if (m_body == null) m_body = GetComponent<Rigidbody>();
        if (m_body == null) return;
        UpdateSwimming(m_moveDir * swimSpeed, dt);
        if (m_body.linearVelocity != Vector3.zero) transform.position += m_body.linearVelocity * dt;
    }

    /// <summary>The swim step: the body's speed along the water becomes the target's, its vertical speed eases off.</summary>
    protected void UpdateSwimming(Vector3 targetVel, float dt)
    {
        Vector3 velocity = m_body.linearVelocity;
        velocity.x = targetVel.x;
        velocity.z = targetVel.z;
        velocity.y = Mathf.MoveTowards(velocity.y, 0f, WaterDrag * dt);
        m_body.linearVelocity = velocity;
    }
}
