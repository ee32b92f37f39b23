// Stand-in for the game's Door use: the door's ZDO keeps its state (0 closed, 1 open one way, -1 the other), and the
// routed "UseDoor"(forward) on the owner opens a closed door toward the side given, or closes an open one.
using System;
using UnityEngine;

public partial class Door
{
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<bool>("UseDoor", RPC_UseDoor);
    }

    private void RPC_UseDoor(long uid, bool forward)
    {
        if (!m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_state, zdo.GetInt(ZDOVars.s_state, 0) == 0 ? (forward ? 1 : -1) : 0);
    }
}
