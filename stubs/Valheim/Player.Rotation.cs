// Stand-in for the game's Player placing rotation: the turns of the piece being placed and the size of one turn.
public partial class Player
{
    private int m_placeRotation;
    private float m_placeRotationDegrees = 22.5f;
}
