// Stand-in for the game's Attack damage multiplier: the factor the attack's hits are scaled by.
public partial class Attack
{
    public float m_damageMultiplier = 1f;
}
