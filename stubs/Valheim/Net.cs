// Stand-in for the game's networking: ZPackage (a binary buffer), a TCP socket on loopback, ZRpc
// (named calls with typed parameters, delivered to the handler registered under that name),
// ZNetPeer and ZNet (server listening on 127.0.0.1, client connecting to it, peer handshake).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using UnityEngine;

public static partial class StringExtensionMethods
{
    /// <summary>A hash that is the same in every process (FNV-1a, 32 bit).</summary>
    public static int GetStableHashCode(this string str)
    {
        // Returns FNV-1a values, unlike the game's GetStableHashCode, which uses a different
        // algorithm, so a hash of the same name (an RPC or prefab name) computed here doesn't
        // equal the game's and must not be compared with hashes taken from game data.
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in str) { h ^= c; h *= 16777619; }
            return (int)h;
        }
    }
}

public partial class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { m_writer.Write(data); m_stream.Position = 0; }
    public ZPackage(string base64) : this(Convert.FromBase64String(base64)) { }

    public void Clear() { m_stream.SetLength(0); m_stream.Position = 0; }
    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }
    public string GetBase64() => Convert.ToBase64String(GetArray());
    public int Size() => (int)m_stream.Length;
    public int GetPos() => (int)m_stream.Position;
    public void SetPos(int pos) => m_stream.Position = pos;

    public void Write(int v) => m_writer.Write(v);
    public void Write(uint v) => m_writer.Write(v);
    public void Write(long v) => m_writer.Write(v);
    public void Write(ulong v) => m_writer.Write(v);
    public void Write(short v) => m_writer.Write(v);
    public void Write(ushort v) => m_writer.Write(v);
    public void Write(byte v) => m_writer.Write(v);
    public void Write(sbyte v) => m_writer.Write(v);
    public void Write(char v) => m_writer.Write(v);
    public void Write(bool v) => m_writer.Write(v);
    public void Write(float v) => m_writer.Write(v);
    public void Write(double v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v ?? "");
    public void Write(byte[] v) { m_writer.Write(v.Length); m_writer.Write(v); }
    public void Write(ZPackage pkg) => Write(pkg.GetArray());
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(Vector2i v) { m_writer.Write(v.x); m_writer.Write(v.y); }
    public void Write(Quaternion v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); m_writer.Write(v.w); }
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public ulong ReadULong() => m_reader.ReadUInt64();
    public short ReadShort() => m_reader.ReadInt16();
    public ushort ReadUShort() => m_reader.ReadUInt16();
    public byte ReadByte() => m_reader.ReadByte();
    public sbyte ReadSByte() => m_reader.ReadSByte();
    public char ReadChar() => m_reader.ReadChar();
    public bool ReadBool() => m_reader.ReadBoolean();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public Vector2i ReadVector2i() => new Vector2i(m_reader.ReadInt32(), m_reader.ReadInt32());
    public Quaternion ReadQuaternion() => new Quaternion(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());

    /// <summary>Writes one RPC parameter by its runtime type.</summary>
    internal void WriteValue(object v)
    {
        switch (v)
        {
            case int i: Write(i); break;
            case uint u: Write(u); break;
            case long l: Write(l); break;
            case ulong ul: Write(ul); break;
            case short s: Write(s); break;
            case ushort us: Write(us); break;
            case byte b: Write(b); break;
            case sbyte sb: Write(sb); break;
            case char c: Write(c); break;
            case bool bo: Write(bo); break;
            case float f: Write(f); break;
            case double d: Write(d); break;
            case string str: Write(str); break;
            case byte[] arr: Write(arr); break;
            case ZPackage p: Write(p); break;
            case Vector3 v3: Write(v3); break;
            case Vector2i v2: Write(v2); break;
            case Quaternion q: Write(q); break;
            case ZDOID id: Write(id); break;
            case List<string> list: Write(list.Count); foreach (string s2 in list) Write(s2); break;
            case null: throw new ArgumentNullException(nameof(v), "RPC parameter is null");
            default: throw new NotSupportedException("RPC parameter type " + v.GetType());
        }
    }

    /// <summary>Reads one RPC parameter of the handler's declared type.</summary>
    internal object ReadValue(Type t)
    {
        if (t == typeof(int)) return ReadInt();
        if (t == typeof(uint)) return ReadUInt();
        if (t == typeof(long)) return ReadLong();
        if (t == typeof(ulong)) return ReadULong();
        if (t == typeof(short)) return ReadShort();
        if (t == typeof(ushort)) return ReadUShort();
        if (t == typeof(byte)) return ReadByte();
        if (t == typeof(sbyte)) return ReadSByte();
        if (t == typeof(char)) return ReadChar();
        if (t == typeof(bool)) return ReadBool();
        if (t == typeof(float)) return ReadSingle();
        if (t == typeof(double)) return ReadDouble();
        if (t == typeof(string)) return ReadString();
        if (t == typeof(byte[])) return ReadByteArray();
        if (t == typeof(ZPackage)) return ReadPackage();
        if (t == typeof(Vector3)) return ReadVector3();
        if (t == typeof(Vector2i)) return ReadVector2i();
        if (t == typeof(Quaternion)) return ReadQuaternion();
        if (t == typeof(ZDOID)) return ReadZDOID();
        if (t == typeof(List<string>)) { int n = ReadInt(); List<string> l = new List<string>(n); for (int i = 0; i < n; i++) l.Add(ReadString()); return l; }
        throw new NotSupportedException("RPC parameter type " + t);
    }
}

public partial struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
    public bool Equals(Vector2i o) => this == o;
    public override bool Equals(object o) => o is Vector2i v && this == v;
    public override int GetHashCode() => HashCode.Combine(x, y);
    public override string ToString() => "(" + x + "," + y + ")";
}

public interface ISocket
{
    bool IsConnected();
    void Send(ZPackage pkg);
    ZPackage Recv();
    void Close();
    int GetSendQueueSize();
    void GetAndResetStats(out int totalSent, out int totalRecv);
    string GetEndPointString();
    string GetHostName();
}

/// <summary>A framed TCP connection: each package goes as its length then its bytes; a reader thread queues what arrives.</summary>
public partial class ZSocket : ISocket
{
    private readonly TcpClient m_client;
    private readonly NetworkStream m_stream;
    private readonly ConcurrentQueue<ZPackage> m_received = new ConcurrentQueue<ZPackage>();
    private volatile bool m_connected = true;

    public ZSocket(TcpClient client)
    {
        m_client = client;
        m_client.NoDelay = true;
        m_stream = client.GetStream();
        new Thread(ReadLoop) { IsBackground = true, Name = "ZSocket reader" }.Start();
        m_writer = new Thread(WriteLoop) { IsBackground = true, Name = "ZSocket writer" };
        m_writer.Start();
    }

    public static ZSocket Connect(string host, int port)
    {
        if (!IPAddress.TryParse(host, out IPAddress ip) || !IPAddress.IsLoopback(ip))
            throw new ArgumentException("the stand-in connects to loopback addresses only: " + host);
        TcpClient c = new TcpClient(AddressFamily.InterNetwork);
        c.Connect(ip, port);
        return new ZSocket(c);
    }

    private void ReadLoop()
    {
        try
        {
            BinaryReader reader = new BinaryReader(m_stream);
            while (m_connected)
            {
                int length = reader.ReadInt32();
                byte[] data = reader.ReadBytes(length);
                if (data.Length < length) break;
                Interlocked.Add(ref m_totalRecv, length + 4);
                m_received.Enqueue(new ZPackage(data));
            }
        }
        catch (Exception) { }
        m_connected = false;
    }

    public bool IsConnected() => m_connected || !m_received.IsEmpty;
    /// <summary>Queues the package; the writer thread sends it (GetSendQueueSize counts what still waits).</summary>
    public void Send(ZPackage pkg)
    {
        if (!m_connected || m_outgoing.IsAddingCompleted) return;
        byte[] data = pkg.GetArray();
        Interlocked.Add(ref m_queued, data.Length + 4);
        m_outgoing.Add(data);
    }
    public ZPackage Recv() => m_received.TryDequeue(out ZPackage p) ? p : null;
    /// <summary>Sends what is queued (for a second at most), then closes.</summary>
    public void Close()
    {
        m_outgoing.CompleteAdding();
        if (Thread.CurrentThread != m_writer) m_writer.Join(1000);
        m_connected = false;
        try { m_client.Close(); } catch (Exception) { }
    }
    public string GetHostName() => m_announcedHost ?? (m_client.Client.RemoteEndPoint as System.Net.IPEndPoint)?.Address.ToString() ?? "closed";
    public string GetEndPointString() => m_client.Client.RemoteEndPoint?.ToString() ?? "closed";
}

public partial class ZRpc : IDisposable
{
    private readonly ISocket m_socket;
    private readonly Dictionary<int, (string name, Delegate handler)> m_functions = new Dictionary<int, (string, Delegate)>();
    /// <summary>Stand-in: the names of calls that arrived with no handler registered, for diagnosis.</summary>
    public readonly List<string> m_unhandled = new List<string>();
    private readonly Dictionary<int, string> m_names = new Dictionary<int, string>();

    public ZRpc(ISocket socket) { m_socket = socket; }
    public ISocket GetSocket() => m_socket;
    public bool IsConnected() => m_socket.IsConnected();
    public void Dispose() => m_socket.Close();

    private void Add(string name, Delegate d) { m_functions[name.GetStableHashCode()] = (name, d); }
    public void Register(string name, Action<ZRpc> f) => Add(name, f);
    public void Register<T>(string name, Action<ZRpc, T> f) => Add(name, f);
    public void Register<T, U>(string name, Action<ZRpc, T, U> f) => Add(name, f);
    public void Register<T, U, V>(string name, Action<ZRpc, T, U, V> f) => Add(name, f);
    public void Register<T, U, V, W>(string name, Action<ZRpc, T, U, V, W> f) => Add(name, f);
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    public void Invoke(string method, params object[] parameters)
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        // The name is written after its hash, which the game's ZRpc doesn't send, so packages
        // built here aren't byte-compatible with the game's; Update reads the name back to record
        // calls that have no handler.
        pkg.Write(method);
        foreach (object p in parameters ?? Array.Empty<object>()) pkg.WriteValue(p);
        m_socket.Send(pkg);
    }

    /// <summary>Delivers every call that has arrived to its handler, on the caller's (main) thread.</summary>
    public void Update()
    {
        // Unlike the game's ZRpc.Update, this takes no time step, sends no pings and detects no
        // timeout, so a silent peer stays connected until its socket reports closed.
        ZPackage pkg;
        while ((pkg = m_socket.Recv()) != null)
        {
            int hash = pkg.ReadInt();
            string name = pkg.ReadString();
            if (!m_functions.TryGetValue(hash, out var f))
            {
                if (m_unhandled.Count < 256) m_unhandled.Add(name);
                continue;
            }
            Type[] types = f.handler.GetType().GetGenericArguments().Skip(1).ToArray();
            object[] args = new object[types.Length + 1];
            args[0] = this;
            for (int i = 0; i < types.Length; i++) args[i + 1] = pkg.ReadValue(types[i]);
            try { f.handler.DynamicInvoke(args); }
            catch (TargetInvocationException ex) { Debug.LogError("RPC " + name + ": " + ex.InnerException); }
        }
    }
}

public partial class ZNetPeer : IDisposable
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public bool m_server;
    public string m_playerName = "";
    public ZDOID m_characterID = ZDOID.None;
    public Vector3 m_refPos = Vector3.zero;
    public bool m_publicRefPos;

    public ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_server = server;
    }
    public bool IsReady() => m_uid != 0;
    public void Dispose() => m_socket.Close();
}

public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;
    /// <summary>Set before the ZNet object awakes, as the game's start menu does: the role and the loopback endpoint.</summary>
    public static bool m_isServer = true;
    public static bool m_openServer = true;
    public static string m_serverHost = "127.0.0.1";
    public static int m_serverPort = 2456;
    public static string m_worldName = "StandInWorld";

    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private TcpListener m_listener;
    private readonly ConcurrentQueue<TcpClient> m_accepted = new ConcurrentQueue<TcpClient>();
    private long m_uid;
    private long m_worldUID;
    private bool m_dedicated;
    private bool m_shutdown;
    public SyncedList m_adminList = new SyncedList(ListPath("adminlist.txt"), "List admin players ID  ONE per line");
    public SyncedList m_bannedList = new SyncedList(ListPath("bannedlist.txt"), "List banned players ID  ONE per line");

    private void Awake()
    {
        instance = this;
        m_uid = NewUID();
        m_dedicated = m_isServer && Player.m_localPlayer == null && SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;
        StartClock();
        if (m_isServer)
        {
            m_worldUID = m_worldName.GetStableHashCode() * 1000003L + m_serverPort;
            if (m_openServer)
            {
                // Listens on the loopback interface only, so, unlike a game server, it accepts no
                // connections from other machines.
                m_listener = new TcpListener(IPAddress.Loopback, m_serverPort);
                m_listener.Start();
                m_listener.BeginAcceptTcpClient(OnAccept, m_listener);
                Debug.Log("ZNet: server listening on 127.0.0.1:" + m_serverPort);
            }
        }
        else
        {
            // Unlike the game, which can join remote servers, the client here only opens a TCP
            // connection to a loopback address; ZSocket.Connect throws for any other host,
            // including a name such as localhost, since only IP literals parse.
            ZSocket socket = ZSocket.Connect(m_serverHost, m_serverPort);
            ZNetPeer peer = new ZNetPeer(socket, true);
            OnNewConnection(peer);
            SendPeerInfo(peer.m_rpc);
            Debug.Log("ZNet: connected to " + m_serverHost + ":" + m_serverPort);
        }
    }

    internal static long NewUID() { byte[] b = new byte[8]; System.Security.Cryptography.RandomNumberGenerator.Fill(b); return Math.Abs(BitConverter.ToInt64(b, 0) >> 1) + 1; }

    private void OnAccept(IAsyncResult ar)
    {
        TcpListener listener = (TcpListener)ar.AsyncState;
        try
        {
            m_accepted.Enqueue(listener.EndAcceptTcpClient(ar));
            listener.BeginAcceptTcpClient(OnAccept, listener);
        }
        catch (Exception) { }
    }

    public void Update()
    {
        while (m_accepted.TryDequeue(out TcpClient client))
            OnNewConnection(new ZNetPeer(new ZSocket(client), false));
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            peer.m_rpc.Update();
            if (!peer.m_socket.IsConnected()) Disconnect(peer);
        }
        if (IsServer()) SendNetTime();
    }

    private void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        peer.m_rpc.Register("Disconnect", RPC_Disconnect);
        peer.m_rpc.Register<ZPackage>("AdminList", RPC_AdminList);
        peer.m_rpc.Register<double>("NetTime", RPC_NetTime);
    }

    private void SendPeerInfo(ZRpc rpc)
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(m_uid);
        pkg.Write(Game.instance != null && !IsDedicated() ? Game.instance.GetPlayerProfile().GetName() : "server");
        pkg.Write(m_worldUID);
        pkg.Write(Application.version);
        pkg.Write(UserInfo.GetLocalUser().UserId.ToString());
        rpc.Invoke("PeerInfo", pkg);
    }

    private void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null) return;
        peer.m_uid = pkg.ReadLong();
        peer.m_playerName = pkg.ReadString();
        long world = pkg.ReadLong();
        // The version is read and dropped: unlike the game, which turns away a peer whose version
        // doesn't match or whose password is wrong, this stub checks neither.
        pkg.ReadString();
        if (pkg.GetPos() < pkg.Size() && peer.m_socket is ZSocket socket) socket.m_announcedHost = pkg.ReadString();
        if (IsServer())
        {
            if (m_bannedList.Contains(peer.m_socket.GetHostName()))
            {
                Debug.Log("ZNet: banned peer " + peer.m_socket.GetHostName() + " turned away");
                rpc.Invoke("Disconnect");
                Disconnect(peer);
                return;
            }
            if (GetNrOfPlayers() > m_serverPlayerLimit)
            {
                Debug.Log("ZNet: the server is full, " + peer.m_playerName + " turned away");
                rpc.Invoke("Disconnect");
                Disconnect(peer);
                return;
            }
            SendPeerInfo(rpc);
            SendNetTime(peer);
            Debug.Log("ZNet: peer " + peer.m_playerName + " (" + peer.m_uid + ") joined");
        }
        else m_worldUID = world;
        ZRoutedRpc.instance?.AddPeer(peer);
        ZDOMan.instance?.AddPeer(peer);
        if (IsServer()) SendAdminList(peer);
    }

    private void RPC_Disconnect(ZRpc rpc) { ZNetPeer peer = GetPeer(rpc); if (peer != null) Disconnect(peer); }

    public void Disconnect(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer)) return;
        ZRoutedRpc.instance?.RemovePeer(peer);
        ZDOMan.instance?.RemovePeer(peer);
        peer.Dispose();
        Debug.Log("ZNet: peer " + peer.m_playerName + " left");
    }

    public ZNetPeer GetPeer(ZRpc rpc) => m_peers.FirstOrDefault(p => p.m_rpc == rpc);
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
    public ZNetPeer GetServerPeer() => IsServer() ? null : m_peers.FirstOrDefault(p => p.m_server && p.IsReady());
    public ZRpc GetServerRPC() => GetServerPeer()?.m_rpc;
    public List<ZNetPeer> GetPeers() => m_peers.Where(p => p.IsReady()).ToList();
    public List<ZNetPeer> GetConnectedPeers() => m_peers.ToList();
    public int GetNrOfPlayers() => GetPeers().Count + (Player.m_localPlayer != null ? 1 : 0);
    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_dedicated;
    public static long GetUID() => instance != null ? instance.m_uid : 0;
    public long GetWorldUID() => m_worldUID;
    public string GetWorldName() => m_worldName;
    public bool IsConnected(long uid) => uid == m_uid || m_peers.Any(p => p.m_uid == uid);
    public static bool IsSinglePlayer => m_isServer && !m_openServer;
    public bool ListContainsId(SyncedList list, string id) => list.Contains(id) || (id != null && id.StartsWith("Steam_") && list.Contains(id.Substring(6)));
    public bool IsAdmin(string hostName) => ListContainsId(m_adminList, hostName);
    public bool LocalPlayerIsAdminOrHost() => IsServer() || ListContainsId(m_adminList, UserInfo.GetLocalUser().UserId.ToString());

    public void Shutdown()
    {
        if (m_shutdown) return;
        m_shutdown = true;
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            peer.m_rpc.Invoke("Disconnect");
            Disconnect(peer);
        }
        m_listener?.Stop();
        m_listener = null;
        Debug.Log("ZNet: shut down");
    }

    private void OnDestroy()
    {
        Shutdown();
        if (instance == this) instance = null;
    }
}
