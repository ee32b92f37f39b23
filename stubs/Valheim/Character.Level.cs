// Stand-in for the game's Character level: 1, plus one for each star.
public partial class Character
{
    public int m_level = 1;
}
