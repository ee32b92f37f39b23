// Stand-in for the game's ZNet: its admin and ban lists (files in the save folder, here
// Application.persistentDataPath), sending the admin list to the players, and the platform id a
// peer announces, which its socket then gives as its host name.
using System;
using System.IO;
using UnityEngine;

public partial class ZNet
{
    private static string ListPath(string name) => Path.Combine(Application.persistentDataPath, name);

    /// <summary>The admin list to every player, so each knows whether it is an admin.</summary>
    public void SendAdminList()
    {
        foreach (ZNetPeer peer in GetPeers()) SendAdminList(peer);
    }

    private void SendAdminList(ZNetPeer peer)
    {
        ZPackage pkg = new ZPackage();
        var ids = m_adminList.GetList();
        pkg.Write(ids.Count);
        foreach (string id in ids) pkg.Write(id);
        peer.m_rpc.Invoke("AdminList", pkg);
    }

    private void RPC_AdminList(ZRpc rpc, ZPackage pkg)
    {
        if (IsServer()) return;
        SyncedList list = new SyncedList();
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++) list.Add(pkg.ReadString());
        m_adminList = list;
    }
}

public partial class ZSocket
{
    /// <summary>The platform id the other side announced when it signed in.</summary>
    public string m_announcedHost;
}
