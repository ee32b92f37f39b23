// Stand-in for the game's Pickable enabled state as the game keeps it: 1 enabled, 0 disabled by its ZDO.
public partial class Pickable
{
    private int m_enabled = 1;
}
