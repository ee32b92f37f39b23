// Stand-in for the game's Player versus player switch: the tick in the inventory sets it, kept on the player's ZDO
// so every peer sees it.
public partial class Player
{
    private bool m_pvp;

    public void SetPVP(bool enabled)
    {
        m_pvp = enabled;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_pvp, enabled);
    }

    /// <summary>The local player's own switch; another player's as its ZDO holds it.</summary>
    public bool IsPVPEnabled() => this == m_localPlayer || m_nview == null || !m_nview.IsValid() ? m_pvp : m_nview.GetZDO().GetBool(ZDOVars.s_pvp, false);
}

public static partial class ZDOVars
{
    public static readonly int s_pvp = "pvp".GetStableHashCode();
}
