// Stand-in for the game's Humanoid attacking: the attack in progress, stepped on each fixed update.
public partial class Humanoid
{
    private Attack m_currentAttack;

    public void SetCurrentAttack(Attack attack) => m_currentAttack = attack;
    public Attack GetCurrentAttack() => m_currentAttack;
}
