// Stand-in for the game's ZNet: more of its members, as the mods call them.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZNet
{
    /// <summary>The players' character objects: the local player's and each ready peer's.</summary>
    public List<ZDO> GetAllCharacterZDOS()
    {
        List<ZDO> found = new List<ZDO>();
        if (ZDOMan.instance == null) return found;
        ZDO mine = Player.m_localPlayer != null && Player.m_localPlayer.GetComponent<ZNetView>() is ZNetView view && view.IsValid() ? view.GetZDO() : null;
        if (mine != null) found.Add(mine);
        foreach (ZNetPeer peer in GetPeers())
        {
            ZDO character = ZDOMan.instance.GetZDO(peer.m_characterID);
            if (character != null && character != mine) found.Add(character);
        }
        return found;
    }
    /// <summary>Drops every peer signed in under this host name (platform id).</summary>
    public void Kick(string hostName)
    {
        foreach (ZNetPeer peer in GetConnectedPeers())
        {
            if (peer.m_socket == null || peer.m_socket.GetHostName() != hostName) continue;
            peer.m_rpc.Invoke("Disconnect");
            Disconnect(peer);
            Debug.Log("ZNet: kicked " + hostName);
        }
    }
    public ZDOID LocalPlayerCharacterID;
    /// <summary>Stand-in: how many times the world was saved.</summary>
    public int m_saveCount;
    public void SaveWorldAndPlayerProfiles() { m_saveCount++; SaveWorld(false); Debug.Log("ZNet: world and player profiles saved"); }
    public void SetNetTime(double target) => m_timeOffset = target - (DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds;
    public static World World;
}
