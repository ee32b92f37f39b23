// Stand-in for the game's PrivateArea under the use key: its creator switches it on and off.
public partial class PrivateArea : Interactable
{
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold || alt || m_nview == null || !m_nview.IsValid() || m_piece == null) return false;
        Player player = human as Player;
        if (player == null || m_piece.GetCreator() != player.GetPlayerID()) return false;
        if (!m_nview.IsOwner()) m_nview.ClaimOwnership();
        m_nview.GetZDO().Set(ZDOVars.s_enabled, !IsEnabled());
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
