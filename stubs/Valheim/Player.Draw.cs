// Stand-in for the game's Player bow draw: holding the attack button with a drawing weapon in hand draws it
// up to full over a fixed draw time; letting go (or a weapon that does not draw) drops the draw.
using UnityEngine;

public partial class Player
{
    private const float DrawTime = 1f;
    private float m_attackDrawTime;

    public float GetAttackDrawPercentage() => Mathf.Clamp01(m_attackDrawTime / DrawTime);

    private void UpdateDraw(float dt)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        bool drawing = this == m_localPlayer && TakeInput() && weapon != null && weapon.m_shared.m_attack != null
            && weapon.m_shared.m_attack.m_bowDraw && ZInput.GetButton("Attack");
        m_attackDrawTime = drawing ? m_attackDrawTime + dt : 0f;
    }
}
