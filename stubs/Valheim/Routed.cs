// Stand-in for the game's routed RPCs: a call names a target peer (or everybody) and, optionally, a
// ZDO; clients send it to the server, the server delivers it to the target(s), and each receiver
// calls the handler registered under that name with the sender's id.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

public partial class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    public Action<long> m_onNewPeer;

    private readonly bool m_server;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly Dictionary<int, (string name, Delegate handler)> m_functions = new Dictionary<int, (string, Delegate)>();
    private long m_id;
    private int m_rpcMsgID = 1;

    public ZRoutedRpc(bool server) { m_server = server; instance = this; }
    public void SetUID(long uid) => m_id = uid;
    private long MyId => m_id != 0 ? m_id : ZNet.GetUID();

    public void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("RoutedRPC", RPC_RoutedRPC);
        m_onNewPeer?.Invoke(peer.m_uid);
    }
    public void RemovePeer(ZNetPeer peer) => m_peers.Remove(peer);

    private void Add(string name, Delegate d) => m_functions[name.GetStableHashCode()] = (name, d);
    public void Register(string name, Action<long> f) => Add(name, f);
    public void Register<T>(string name, Action<long, T> f) => Add(name, f);
    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => Add(name, f);
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => Add(name, f);
    public void Register<T, U, V, B, K>(string name, Action<long, T, U, V, B, K> f) => Add(name, f);
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    public long GetServerPeerID() => m_server ? MyId : ZNet.instance?.GetServerPeer()?.m_uid ?? 0;
    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) => InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        RoutedRPCData data = new RoutedRPCData
        {
            m_msgID = MyId + m_rpcMsgID++,
            m_senderPeerID = MyId,
            m_targetPeerID = targetPeerID,
            m_targetZDO = targetZDO,
            m_methodHash = methodName.GetStableHashCode(),
        };
        foreach (object p in parameters ?? Array.Empty<object>()) data.m_parameters.WriteValue(p);
        data.m_parameters.SetPos(0);
        if (targetPeerID == MyId || targetPeerID == Everybody) HandleLocal(data);
        if (m_server) { if (targetPeerID != MyId) RouteToPeers(data); }
        else if (targetPeerID != MyId) Send(ZNet.instance?.GetServerPeer(), data);
    }

    private void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        RoutedRPCData data = new RoutedRPCData();
        data.Deserialize(pkg);
        if (data.m_targetPeerID == MyId || data.m_targetPeerID == Everybody) HandleLocal(data);
        if (m_server && data.m_targetPeerID != MyId) RouteToPeers(data);
    }

    private void RouteToPeers(RoutedRPCData data)
    {
        foreach (ZNetPeer peer in m_peers.ToArray())
            if (peer.IsReady() && peer.m_uid != data.m_senderPeerID && (data.m_targetPeerID == Everybody || peer.m_uid == data.m_targetPeerID))
                Send(peer, data);
    }

    private static void Send(ZNetPeer peer, RoutedRPCData data)
    {
        if (peer == null) return;
        ZPackage pkg = new ZPackage();
        data.Serialize(pkg);
        peer.m_rpc.Invoke("RoutedRPC", pkg);
    }

    private void HandleLocal(RoutedRPCData data)
    {
        data.m_parameters.SetPos(0);
        if (!data.m_targetZDO.IsNone())
        {
            ZNetView view = ZNetScene.instance?.FindInstance(ZDOMan.instance?.GetZDO(data.m_targetZDO));
            view?.HandleRoutedRPC(data);
            return;
        }
        if (!m_functions.TryGetValue(data.m_methodHash, out var f)) return;
        Invoke(f.name, f.handler, data.m_senderPeerID, data.m_parameters);
    }

    internal static void Invoke(string name, Delegate handler, long sender, ZPackage parameters)
    {
        Type[] types = handler.GetType().GetGenericArguments().Skip(1).ToArray();
        object[] args = new object[types.Length + 1];
        args[0] = sender;
        for (int i = 0; i < types.Length; i++) args[i + 1] = parameters.ReadValue(types[i]);
        try { handler.DynamicInvoke(args); }
        catch (TargetInvocationException ex) { Debug.LogError("Routed RPC " + name + ": " + ex.InnerException); }
    }

    public partial class RoutedRPCData
    {
        public long m_msgID;
        public long m_senderPeerID;
        public long m_targetPeerID;
        public ZDOID m_targetZDO = ZDOID.None;
        public int m_methodHash;
        public ZPackage m_parameters = new ZPackage();

        public void Serialize(ZPackage pkg)
        {
            pkg.Write(m_msgID); pkg.Write(m_senderPeerID); pkg.Write(m_targetPeerID); pkg.Write(m_targetZDO);
            pkg.Write(m_methodHash); pkg.Write(m_parameters.GetArray());
        }
        public void Deserialize(ZPackage pkg)
        {
            m_msgID = pkg.ReadLong(); m_senderPeerID = pkg.ReadLong(); m_targetPeerID = pkg.ReadLong(); m_targetZDO = pkg.ReadZDOID();
            m_methodHash = pkg.ReadInt(); m_parameters = new ZPackage(pkg.ReadByteArray());
        }
    }
}
