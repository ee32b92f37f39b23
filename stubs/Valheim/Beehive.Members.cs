// Stand-in for the game's Beehive: more of its members, as the mods call them.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Beehive
{
    /// <summary>Use: the owner empties the hive of its honey; false when there is none.</summary>
    public bool Interact(Humanoid picker, bool p1, bool p2)
    {
        if (p1 || m_nview == null || !m_nview.IsValid() || GetHoneyLevel() <= 0) return false;
        if (!m_nview.IsOwner()) m_nview.ClaimOwnership();
        RPC_Extract(ZNet.GetUID());
        return true;
    }
}
