// Stand-in for the game's ZDO sync between peers. Twenty times a second the server sends each client the ZDOs
// that changed since it last sent them (a joining client's first batch goes out even when empty, so the client knows
// the server's data has come), and a client sends the server the changes of the ZDOs it owns, each send
// as much as the connection's send queue has room for (FlushClientObjects sends all); a forced send goes out
// whoever owns the ZDO. An incoming ZDO is taken when its
// owner revision is newer, or equal with newer data; its object is made from the scene's prefab. The
// owner's destroys go out in batches (SendDestroyed); each peer then handles them (HandleDestroyedZDO).
// A client tells the server which ZDO is its character. When a client leaves, the server takes its
// persistent ZDOs and destroys the rest.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class ZDOMan
{
    private readonly List<ZDOID> m_destroySendList = new List<ZDOID>();
    private readonly HashSet<ZDOID> m_clientChangeQueue = new HashSet<ZDOID>();
    private readonly Dictionary<ZDOID, long> m_deadZDOs = new Dictionary<ZDOID, long>();
    private readonly Dictionary<ZNetPeer, Dictionary<ZDOID, (ushort owner, uint data)>> m_peerSent = new Dictionary<ZNetPeer, Dictionary<ZDOID, (ushort, uint)>>();
    private readonly HashSet<ZDOID> m_forceSendAll = new HashSet<ZDOID>();
    private readonly HashSet<(long peer, ZDOID id)> m_forceSendPeer = new HashSet<(long, ZDOID)>();
    private readonly Dictionary<ZDOID, (ushort owner, uint data)> m_clientSent = new Dictionary<ZDOID, (ushort, uint)>();
    private ZDOID m_sentCharacter = ZDOID.None;
    private float m_sendTimer;
    private bool m_hooked;
    /// <summary>Server: the clients sent their first batch (the world as it stands when they join, sent even when empty).</summary>
    private readonly HashSet<ZNetPeer> m_welcomed = new HashSet<ZNetPeer>();
    /// <summary>Client: the server's first batch has arrived, and with it all the server sent before.</summary>
    internal bool m_haveServerData;

    private static bool IsServer => ZNet.instance == null || ZNet.instance.IsServer();

    private void Hook()
    {
        if (m_hooked) return;
        m_hooked = true;
        Engine.BeforeUpdate += Update;
    }

    /// <summary>Registers the sync calls on a peer that finished its handshake.</summary>
    internal void AddPeer(ZNetPeer peer)
    {
        Hook();
        if (m_peerSent.ContainsKey(peer)) return;
        m_peerSent[peer] = new Dictionary<ZDOID, (ushort, uint)>();
        peer.m_rpc.Register<ZPackage>("ZDOData", (rpc, pkg) => RPC_ZDOData(peer, pkg));
        peer.m_rpc.Register<ZPackage>("DestroyZDO", (rpc, pkg) => RPC_DestroyZDO(peer, pkg));
        peer.m_rpc.Register<ZDOID>("CharacterID", (rpc, id) => peer.m_characterID = id);
    }

    internal void RemovePeer(ZNetPeer peer)
    {
        m_welcomed.Remove(peer);
        if (!m_peerSent.Remove(peer) || !IsServer || peer.m_uid == 0) return;
        foreach (ZDO zdo in m_objectsByID.Values.Where(z => z.GetOwner() == peer.m_uid).ToList())
        {
            if (zdo.Persistent) zdo.SetOwner(m_sessionID);
            else if (!m_destroySendList.Contains(zdo.m_uid)) m_destroySendList.Add(zdo.m_uid);
        }
    }

    public void ForceSendZDO(ZDOID id) => m_forceSendAll.Add(id);
    public void ForceSendZDO(long peerID, ZDOID id) => m_forceSendPeer.Add((peerID, id));

    /// <summary>The ZDOs whose position falls in the zone.</summary>
    public void FindSectorObjects(Vector2s sector, int area, List<ZDO> sectorObjects)
    {
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            Vector2s zone = ZoneSystem.GetZone(zdo.GetPosition());
            if (Math.Abs(zone.x - sector.x) <= area && Math.Abs(zone.y - sector.y) <= area) sectorObjects.Add(zdo);
        }
    }

    private void Update()
    {
        if (instance != this) { Engine.BeforeUpdate -= Update; return; }
        // An owned object that moved carries its position into its ZDO.
        if (ZNetScene.instance != null)
            foreach (ZNetView view in ZNetScene.instance.Instances())
                if (view != null && view.GetZDO() != null && view.IsOwner() && view.GetZDO().GetPosition() != view.transform.position)
                    view.GetZDO().SetPosition(view.transform.position);
        // The world's changes go out twenty times a second.
        m_sendTimer += Time.deltaTime;
        if (m_sendTimer > 0.05f)
        {
            m_sendTimer = 0f;
            if (IsServer) SendToClients();
            else SendClientObjects(false);
        }
        if (!IsServer) SendCharacter();
        SendDestroyed();
    }

    private void SendCharacter()
    {
        ZNetPeer server = ZNet.instance?.GetServerPeer();
        Player player = Player.m_localPlayer;
        if (server == null || player == null || player.GetZDOID() == m_sentCharacter) return;
        m_sentCharacter = player.GetZDOID();
        server.m_rpc.Invoke("CharacterID", m_sentCharacter);
    }

    private void SendToClients()
    {
        foreach (KeyValuePair<ZNetPeer, Dictionary<ZDOID, (ushort owner, uint data)>> entry in m_peerSent.ToList())
        {
            ZNetPeer peer = entry.Key;
            if (!peer.IsReady()) continue;
            foreach (ZDOID id in m_forceSendAll) m_forceSendPeer.Add((peer.m_uid, id));
            List<ZDO> forced = new List<ZDO>(), changed = new List<ZDO>();
            foreach (ZDO zdo in m_objectsByID.Values)
            {
                if (m_forceSendPeer.Contains((peer.m_uid, zdo.m_uid))) forced.Add(zdo);
                else if (!entry.Value.TryGetValue(zdo.m_uid, out var sent) || sent != (zdo.OwnerRevision, zdo.DataRevision)) changed.Add(zdo);
            }
            forced.AddRange(changed);
            bool first = !m_welcomed.Contains(peer);
            int count = SendZDOs(peer, forced, entry.Value, false, first);
            if (first && (count > 0 || forced.Count == 0)) m_welcomed.Add(peer);
            for (int i = 0; i < count; i++) m_forceSendPeer.Remove((peer.m_uid, forced[i].m_uid));
        }
        m_forceSendAll.Clear();
    }

    /// <summary>A client's send now: all its owned ZDOs that changed, and the forced ones, to the server.</summary>
    public void FlushClientObjects() => SendClientObjects(true);

    /// <summary>A client's send: its owned ZDOs that changed (queued here), and the forced ones, to the server, as many as
    /// the connection's queue takes (all of them when flushing).</summary>
    private void SendClientObjects(bool flush)
    {
        ZNetPeer server = ZNet.instance?.GetServerPeer();
        foreach (ZDO zdo in m_objectsByID.Values)
            if (zdo.IsOwner() && (!m_clientSent.TryGetValue(zdo.m_uid, out var sent) || sent != (zdo.OwnerRevision, zdo.DataRevision)))
                m_clientChangeQueue.Add(zdo.m_uid);
        if (server == null || !m_peerSent.TryGetValue(server, out var serverSent)) return;
        List<ZDO> changed = new List<ZDO>();
        foreach (ZDOID id in m_forceSendAll.Concat(m_forceSendPeer.Select(f => f.id)).Concat(m_clientChangeQueue).Distinct())
        {
            ZDO zdo = GetZDO(id);
            if (zdo != null) changed.Add(zdo);
        }
        int count = SendZDOs(server, changed, serverSent, flush);
        for (int i = 0; i < count; i++)
        {
            ZDOID id = changed[i].m_uid;
            m_clientSent[id] = (changed[i].OwnerRevision, changed[i].DataRevision);
            m_clientChangeQueue.Remove(id);
            m_forceSendAll.Remove(id);
            m_forceSendPeer.RemoveWhere(f => f.id == id);
        }
    }

    /// <summary>
    /// Sends the ZDOs in order in one package, as many as fit in what the connection's send queue has left of its
    /// 10 KB (none while less than 2 KB is left), at least one; a flush sends them all, and a first batch goes out even
    /// when empty. Returns how many went.
    /// </summary>
    private static int SendZDOs(ZNetPeer peer, List<ZDO> zdos, Dictionary<ZDOID, (ushort, uint)> sent, bool flush, bool evenEmpty = false)
    {
        if (zdos.Count == 0 && !evenEmpty) return 0;
        int queued = peer.m_socket.GetSendQueueSize();
        if (!flush && zdos.Count > 0 && queued > 10240) return 0;
        int room = 10240 - queued;
        if (!flush && zdos.Count > 0 && room < 2048) return 0;
        ZPackage pkg = new ZPackage();
        pkg.Write(0);
        int count = 0;
        foreach (ZDO zdo in zdos)
        {
            if (!flush && count > 0 && pkg.Size() > room) break;
            zdo.Serialize(pkg);
            sent[zdo.m_uid] = (zdo.OwnerRevision, zdo.DataRevision);
            count++;
        }
        pkg.SetPos(0);
        pkg.Write(count);
        peer.m_rpc.Invoke("ZDOData", pkg);
        return count;
    }

    private void RPC_ZDOData(ZNetPeer peer, ZPackage pkg)
    {
        if (peer.m_server) m_haveServerData = true;
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            ZDO incoming = ZDO.Deserialize(pkg);
            if (m_deadZDOs.ContainsKey(incoming.m_uid)) continue;
            ZDO zdo = GetZDO(incoming.m_uid);
            bool created = zdo == null;
            if (!created && !(incoming.OwnerRevision > zdo.OwnerRevision || incoming.OwnerRevision == zdo.OwnerRevision && incoming.DataRevision > zdo.DataRevision))
                continue;
            if (created) m_objectsByID[incoming.m_uid] = zdo = incoming;
            else zdo.CopyFrom(incoming);
            if (m_peerSent.TryGetValue(peer, out var sent)) sent[zdo.m_uid] = (zdo.OwnerRevision, zdo.DataRevision);
            m_clientSent[zdo.m_uid] = (zdo.OwnerRevision, zdo.DataRevision);
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) continue;
            ZNetView view = scene.FindInstance(zdo);
            if (view == null) scene.CreateObject(zdo);
            else if (!zdo.IsOwner()) view.transform.SetPositionAndRotation(zdo.GetPosition(), zdo.GetRotation());
        }
    }

    /// <summary>Sends the batch of destroyed ZDOs to the peers, then handles each one here.</summary>
    public void SendDestroyed()
    {
        if (m_destroySendList.Count == 0) return;
        List<ZDOID> batch = new List<ZDOID>(m_destroySendList);
        m_destroySendList.Clear();
        ZPackage pkg = new ZPackage();
        pkg.Write(batch.Count);
        foreach (ZDOID id in batch) pkg.Write(id);
        foreach (ZNetPeer peer in m_peerSent.Keys.ToList())
            if (peer.IsReady()) peer.m_rpc.Invoke("DestroyZDO", pkg);
        foreach (ZDOID id in batch) HandleDestroyedZDO(id);
    }

    private void RPC_DestroyZDO(ZNetPeer sender, ZPackage pkg)
    {
        int count = pkg.ReadInt();
        List<ZDOID> batch = new List<ZDOID>(count);
        for (int i = 0; i < count; i++) batch.Add(pkg.ReadZDOID());
        foreach (ZDOID id in batch)
        {
            if (GetZDO(id) == null) continue;
            HandleDestroyedZDO(id);
            // The server passes a client's destroys on to the other clients.
            if (IsServer) foreach (ZNetPeer peer in m_peerSent.Keys.ToList()) if (peer != sender && peer.IsReady()) Tell(peer, id);
        }
    }

    private static void Tell(ZNetPeer peer, ZDOID id)
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(1);
        pkg.Write(id);
        peer.m_rpc.Invoke("DestroyZDO", pkg);
    }

    /// <summary>Removes the ZDO and its object here, and remembers it as dead.</summary>
    public void HandleDestroyedZDO(ZDOID uid)
    {
        ZDO zdo = GetZDO(uid);
        if (zdo == null) return;
        m_objectsByID.Remove(uid);
        m_clientChangeQueue.Remove(uid);
        m_deadZDOs[uid] = DateTime.UtcNow.Ticks;
        ZNetView view = ZNetScene.instance?.FindInstance(zdo);
        if (view != null)
        {
            ZNetScene.instance.RemoveInstance(zdo);
            UnityEngine.Object.Destroy(view.gameObject);
        }
    }
}

public partial class ZDO
{
    internal void Serialize(ZPackage pkg)
    {
        pkg.Write(m_uid);
        pkg.Write(OwnerRevision);
        pkg.Write(DataRevision);
        pkg.Write(m_owner);
        pkg.Write(m_prefab);
        pkg.Write(m_persistent);
        pkg.Write(m_position);
        pkg.Write(m_rotation);
        WriteValues(pkg, m_values);
    }

    /// <summary>The values, each with its key and a tag of its type.</summary>
    internal static void WriteValues(ZPackage pkg, IReadOnlyCollection<KeyValuePair<(Type, int), object>> values)
    {
        pkg.Write(values.Count);
        foreach (KeyValuePair<(Type, int), object> value in values)
        {
            pkg.Write(value.Key.Item2);
            switch (value.Value)
            {
                case int i: pkg.Write((byte)0); pkg.Write(i); break;
                case float f: pkg.Write((byte)1); pkg.Write(f); break;
                case long l: pkg.Write((byte)2); pkg.Write(l); break;
                case string s: pkg.Write((byte)3); pkg.Write(s); break;
                case Vector3 v: pkg.Write((byte)4); pkg.Write(v); break;
                case Quaternion q: pkg.Write((byte)5); pkg.Write(q); break;
                case byte[] b: pkg.Write((byte)6); pkg.Write(b); break;
                default: throw new NotSupportedException("ZDO value " + value.Value?.GetType());
            }
        }
    }

    internal static ZDO Deserialize(ZPackage pkg)
    {
        ZDO zdo = new ZDO(pkg.ReadZDOID(), Vector3.zero);
        zdo.OwnerRevision = pkg.ReadUShort();
        zdo.DataRevision = pkg.ReadUInt();
        zdo.m_owner = pkg.ReadLong();
        zdo.m_prefab = pkg.ReadInt();
        zdo.m_persistent = pkg.ReadBool();
        zdo.m_position = pkg.ReadVector3();
        zdo.m_rotation = pkg.ReadQuaternion();
        zdo.ReadValues(pkg);
        return zdo;
    }

    /// <summary>Reads back the values WriteValues wrote.</summary>
    private void ReadValues(ZPackage pkg)
    {
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            int key = pkg.ReadInt();
            object value = pkg.ReadByte() switch
            {
                0 => pkg.ReadInt(),
                1 => pkg.ReadSingle(),
                2 => pkg.ReadLong(),
                3 => pkg.ReadString(),
                4 => pkg.ReadVector3(),
                5 => pkg.ReadQuaternion(),
                6 => (object)pkg.ReadByteArray(),
                _ => throw new NotSupportedException("ZDO value tag"),
            };
            m_values[(value.GetType(), key)] = value;
        }
    }

    internal void CopyFrom(ZDO other)
    {
        OwnerRevision = other.OwnerRevision;
        DataRevision = other.DataRevision;
        m_owner = other.m_owner;
        m_prefab = other.m_prefab;
        m_persistent = other.m_persistent;
        m_position = other.m_position;
        m_rotation = other.m_rotation;
        m_values.Clear();
        foreach (KeyValuePair<(Type, int), object> value in other.m_values) m_values[value.Key] = value.Value;
    }
}
