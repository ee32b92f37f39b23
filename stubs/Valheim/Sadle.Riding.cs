// Stand-in for the game's Sadle while ridden: the use key on it seats the player (again, or alt, gets him off), the
// rider's movement keys walk the creature (Run runs it) with the rider on the seat, and its stamina is used up.
using UnityEngine;

public partial class Sadle : Interactable
{
    private float m_stamina = -1f;
    private Player m_rider;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user is not Player player) return false;
        if (m_rider == player)
        {
            player.StopDoodadControl();
            m_rider = null;
            return true;
        }
        Character body = GetCharacter();
        if (body == null || !body.IsTamed() || m_rider != null) return false;
        m_rider = player;
        player.StartDoodadControl(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    private void UseStamina(float v)
    {
        m_stamina = Mathf.Max(0f, GetStamina() - v);
        m_staminaUsedAt = Time.time;
    }

    private void FixedUpdate()
    {
        Character body = GetCharacter();
        if (m_rider == null || body == null) return;
        if (m_rider.GetDoodadController() as Sadle != this)
        {
            m_rider = null;
            body.SetVelocity(Vector3.zero);
            return;
        }
        Vector3 dir = m_rider.RideInput();
        Vector3 velocity = dir * (ZInput.GetButton("Run") ? body.m_runSpeed : body.m_speed);
        body.SetVelocity(velocity);
        body.transform.position += velocity * Time.fixedDeltaTime;
        if (m_attachPoint != null) m_rider.transform.position = m_attachPoint.position;
    }
}
