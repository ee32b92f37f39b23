// Stand-in for the game's Character swim timer: the time since it last swam (it swims while that is under
// half a second); the stand-in's world has no water volumes, so what sets the character swimming sets it.
public partial class Character
{
    protected float m_swimTimer = 999f;
}
