// Stand-in for the game's Fermenter add RPC: the owner puts the brew base (its prefab name's stable hash)
// in an empty barrel and starts fermenting it, as AddItem does.
using UnityEngine;

public partial class Fermenter
{
    private void RPC_AddItem(long sender, int content, bool unused)
    {
        if (!m_nview.IsOwner() || m_nview.GetZDO().GetInt(ZDOVars.s_content, 0) != 0) return;
        m_nview.GetZDO().Set(ZDOVars.s_content, content);
        m_nview.GetZDO().Set(ZDOVars.s_startTime, ZNet.instance.GetTime().Ticks);
    }
}
