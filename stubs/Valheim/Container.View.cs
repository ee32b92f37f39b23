// Stand-in for the game's Container network view: the view whose ZDO holds the container (the root object's on a ship or cart).
public partial class Container
{
    private ZNetView m_nview;
}
