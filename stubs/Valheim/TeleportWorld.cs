// Stand-in for the game's TeleportWorld (a portal): two portals with the same tag are linked, and the local player
// who steps into one (within m_triggerRadius of it) comes out in front of the other.
using System.Collections.Generic;
using UnityEngine;

public partial class TeleportWorld : MonoBehaviour
{
    private static readonly List<TeleportWorld> s_portals = new List<TeleportWorld>();
    public float m_triggerRadius = 1f;
    /// <summary>How far in front of the other portal the player comes out.</summary>
    public float m_exitDistance = 2f;
    private ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); s_portals.Add(this); }
    private void OnDestroy() => s_portals.Remove(this);

    public string GetText() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_tag, "") : "";

    /// <summary>The other portal with the same tag; null while none is linked.</summary>
    private TeleportWorld Target()
    {
        string tag = GetText();
        return tag.Length == 0 ? null : s_portals.Find(p => p != null && p != this && p.GetText() == tag);
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player != null && !player.IsTeleporting() && Vector3.Distance(player.transform.position, transform.position) <= m_triggerRadius) Teleport(player);
    }

    /// <summary>Sends the player through to the linked portal.</summary>
    public void Teleport(Player player)
    {
        TeleportWorld target = Target();
        if (target == null) return;
        player.TeleportTo(target.transform.position + target.transform.forward * m_exitDistance, target.transform.rotation, true);
    }
}
