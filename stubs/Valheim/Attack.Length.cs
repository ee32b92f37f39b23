// Stand-in for the game's Attack length: the game ends a swing when its animation does; here a swing lasts one second.
public partial class Attack
{
    private const float SwingSeconds = 1f;

    public bool IsDone() => m_time >= SwingSeconds;
}
