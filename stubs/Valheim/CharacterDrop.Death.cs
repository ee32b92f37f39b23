// Stand-in for the game's CharacterDrop at a death: it listens for its character's death and drops what its drop list rolls then.
using UnityEngine;

public partial class CharacterDrop
{
    private Character m_character;

    private void Start()
    {
        m_character = GetComponent<Character>();
        if (m_character != null) m_character.m_onDeath += OnDeath;
    }

    private void OnDeath()
    {
        DropItems(GenerateDropList(), m_character.GetCenterPoint(), 0.5f);
    }
}
