// Stand-in for the game's Vagon (a cart) being pulled: using it hitches the character to it, using it
// again lets go.
public partial class Vagon : Interactable
{
    private Character m_attachedTo;

    public bool IsAttached(Character character) => character != null && m_attachedTo == character;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        m_attachedTo = m_attachedTo == character ? null : character;
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
