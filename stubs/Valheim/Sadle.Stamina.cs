// Stand-in for the game's Sadle stamina: ridden at a run it uses m_runStaminaDrain a second, ridden in water
// m_swimStaminaDrain; otherwise, a second after it was last used, it comes back by m_staminaRegen a second while the
// tame is fed, m_staminaRegenHungry while it is hungry.
using UnityEngine;

public partial class Sadle
{
    private const float RegenDelay = 1f;
    private float m_staminaUsedAt = float.MinValue;

    private void Update()
    {
        Character body = GetCharacter();
        if (body == null) return;
        float dt = Time.deltaTime;
        if (m_rider != null && ZInput.GetButton("Run") && m_rider.RideInput() != Vector3.zero)
        {
            UseStamina(m_runStaminaDrain * dt);
        }
        else if (m_rider != null && body.IsSwimming())
        {
            UseStamina(m_swimStaminaDrain * dt);
        }
        else if (Time.time - m_staminaUsedAt >= RegenDelay)
        {
            Tameable tame = body.GetComponent<Tameable>();
            float regen = tame != null && tame.IsHungry() ? m_staminaRegenHungry : m_staminaRegen;
            m_stamina = Mathf.Min(m_maxStamina, GetStamina() + regen * dt);
        }
    }
}
