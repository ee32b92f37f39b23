// Stand-in for the game's SmokeRenderer ball size: the size of each smoke ball drawn.
public partial class SmokeRenderer
{
    private float m_smokeBallSize = 1f;
    public float m_drawnBallSize;
}
