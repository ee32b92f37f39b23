// Stand-in for the game's WearNTear wear in the rain: on the owner, a piece the rain falls on loses a
// twentieth of its health each minute it stays wet.
using UnityEngine;

public partial class WearNTear
{
    private float m_rainTimer;

    private void Update()
    {
        UpdateWear(Time.time);
        UpdateSupport(Time.time);
    }

    public void UpdateWear(float time)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (!IsWet())
        {
            m_rainTimer = 0f;
            return;
        }
        if (m_rainTimer == 0f)
        {
            m_rainTimer = time;
            return;
        }
        if (time - m_rainTimer <= 60f) return;
        m_rainTimer = time;
        ApplyDamage(m_health * 0.05f);
    }
}
