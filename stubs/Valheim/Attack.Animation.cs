// Stand-in for the game's Attack: the animation trigger its swing plays.
public partial class Attack
{
    public string m_attackAnimation = "";
}
