// Stand-in for the game's Piece: the mark of a piece that may not be placed on a wooden piece (a fire).
public partial class Piece
{
    public bool m_notOnWood;
}
