// Stand-in for the game's Humanoid ammo slot: the equipped ammo stack.
public partial class Humanoid
{
    protected ItemDrop.ItemData m_ammoItem;
}
