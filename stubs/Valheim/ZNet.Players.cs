// Stand-in for the game's ZNet player limit: a server lets at most this many players in at once (its own local
// player counted); one more is turned away as it joins.
public partial class ZNet
{
    private int m_serverPlayerLimit = 10;
}
