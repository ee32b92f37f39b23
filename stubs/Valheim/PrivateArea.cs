// Stand-in for the game's PrivateArea (a ward): inside an enabled ward, only its creator and the
// players it permits may act.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 32f;
    public bool m_enabledByDefault = true;
    private readonly List<long> m_permitted = new List<long>();
    private Piece m_piece;
    private ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); m_piece = GetComponent<Piece>(); m_allAreas.Add(this); }
    private void OnDestroy() => m_allAreas.Remove(this);

    /// <summary>On or off as its ZDO holds it (its default until switched).</summary>
    private bool IsEnabled() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetBool(ZDOVars.s_enabled, m_enabledByDefault) : m_enabledByDefault;
    private bool IsInside(Vector3 point, float radius) => Utils.DistanceXZ(transform.position, point) < m_radius + radius;
    public bool IsPermitted(long playerID) => m_permitted.Contains(playerID);
    public void AddPermitted(long playerID) { if (!m_permitted.Contains(playerID)) m_permitted.Add(playerID); }

    /// <summary>True where the local player may act: outside every enabled ward, or in one they made or are permitted in.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long player = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        bool covered = false;
        foreach (PrivateArea area in m_allAreas)
        {
            if (area == null || !area.IsEnabled() || !area.IsInside(point, radius)) continue;
            covered = true;
            if (area.m_piece != null && area.m_piece.GetCreator() == player || area.IsPermitted(player)) return true;
        }
        return !covered;
    }
}
