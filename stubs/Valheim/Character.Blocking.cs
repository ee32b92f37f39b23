// Stand-in for the game's Character blocking flag: whether it holds its shield up.
public partial class Character
{
    private bool m_blocking;
}
