// Stand-in for the game's Attack in progress: the swinging character and weapon, the swing's time (its trigger comes
// halfway through, Attack.Trigger.cs), and the melee hit: a hit on something whose type is in m_resetChainIfHit ends the combo chain.
using UnityEngine;

public partial class Attack
{
    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;
    private float m_time;
    /// <summary>Whether the chain goes on to the next attack of the combo.</summary>
    public bool m_chainContinues = true;
    public DestructibleType m_lastHitType;

    /// <summary>Starts the swing for the character with the weapon.</summary>
    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        m_time = 0f;
        return true;
    }

    /// <summary>One step of the swing: it runs on its character, and halfway through it triggers.</summary>
    public void Update(float dt)
    {
        m_time += dt;
        if (m_character.IsDead()) m_time = 0f;
        if (!m_triggered && m_time >= TriggerSeconds)
        {
            m_triggered = true;
            OnAttackTrigger();
        }
    }
}
