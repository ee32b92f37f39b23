// Stand-in for the game's world objects: ZDOID, ZDO (a per-object key/value store with an owner),
// ZDOMan (creates and finds ZDOs in this process), ZNetView (ties a GameObject to its ZDO and its
// per-object RPCs) and ZNetScene (prefabs by name and hash, live instances by ZDO).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() => UserID == 0L && ID == 0u;
    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public bool Equals(ZDOID o) => this == o;
    public override bool Equals(object o) => o is ZDOID z && this == z;
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public override string ToString() => UserID + ":" + ID;
}

public partial class ZDO
{
    public ZDOID m_uid;
    private int m_prefab;
    private long m_owner;
    private bool m_persistent = true;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    public uint DataRevision { get; private set; }
    public ushort OwnerRevision { get; private set; }
    // One value per name and type, as the game keeps a map per type: "slot0" may hold a string and a float.
    private readonly Dictionary<(Type, int), object> m_values = new Dictionary<(Type, int), object>();

    public ZDO(ZDOID id, Vector3 position) { m_uid = id; m_position = position; }
    public bool IsValid() => ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_uid) == this;
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) { m_prefab = prefab; DataRevision++; }
    public long GetOwner() => m_owner;
    public bool HasOwner() => m_owner != 0;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public void SetOwner(long uid) { if (m_owner == uid) return; m_owner = uid; OwnerRevision++; }
    public void SetOwnerInternal(long uid) => m_owner = uid;
    public bool Persistent { get => m_persistent; set => m_persistent = value; }
    public void SetPersistent(bool persistent) => m_persistent = persistent;
    public Vector3 GetPosition() => m_position;
    /// <summary>
    /// Only the stored position changes here, while the game also moves the ZDO into the sector
    /// that holds the new position.
    /// </summary>
    public void SetPosition(Vector3 pos) { m_position = pos; DataRevision++; }
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) { m_rotation = rot; DataRevision++; }

    /// <summary>
    /// The revision rises on every set, even when the value is unchanged, while the game skips a
    /// set that leaves the value as it was. TerrainComp's CheckLoad reloads whenever this revision
    /// moves.
    /// </summary>
    private void SetValue(int hash, object v) { m_values[(v.GetType(), hash)] = v; DataRevision++; }
    private T GetValue<T>(int hash, T def) => m_values.TryGetValue((typeof(T), hash), out object v) ? (T)v : def;
    public void Set(string name, int v) => Set(name.GetStableHashCode(), v);
    public void Set(int hash, int v) => SetValue(hash, v);
    public void Set(string name, float v) => SetValue(name.GetStableHashCode(), v);
    public void Set(int hash, float v) => SetValue(hash, v);
    public void Set(string name, long v) => SetValue(name.GetStableHashCode(), v);
    public void Set(int hash, long v) => SetValue(hash, v);
    public void Set(string name, bool v) => SetValue(name.GetStableHashCode(), v ? 1 : 0);
    public void Set(int hash, bool v) => SetValue(hash, v ? 1 : 0);
    public void Set(string name, string v) => SetValue(name.GetStableHashCode(), v);
    public void Set(int hash, string v) => SetValue(hash, v);
    public void Set(string name, Vector3 v) => SetValue(name.GetStableHashCode(), v);
    public void Set(int hash, Vector3 v) => SetValue(hash, v);
    public void Set(string name, Quaternion v) => SetValue(name.GetStableHashCode(), v);
    public void Set(int hash, Quaternion v) => SetValue(hash, v);
    public void Set(string name, byte[] v) => SetValue(name.GetStableHashCode(), v);
    public void Set(int hash, byte[] v) => SetValue(hash, v);
    public void Set(string name, ZDOID v) { SetValue((name + "_u").GetStableHashCode(), v.UserID); SetValue((name + "_i").GetStableHashCode(), (long)v.ID); }
    public int GetInt(string name, int def = 0) => GetValue(name.GetStableHashCode(), def);
    public int GetInt(int hash, int def = 0) => GetValue(hash, def);
    public float GetFloat(string name, float def = 0f) => GetValue(name.GetStableHashCode(), def);
    public float GetFloat(int hash, float def = 0f) => GetValue(hash, def);
    public long GetLong(string name, long def = 0L) => GetValue(name.GetStableHashCode(), def);
    public long GetLong(int hash, long def = 0L) => GetValue(hash, def);
    public bool GetBool(string name, bool def = false) => GetValue(name.GetStableHashCode(), def ? 1 : 0) != 0;
    public bool GetBool(int hash, bool def = false) => GetValue(hash, def ? 1 : 0) != 0;
    public string GetString(string name, string def = "") => GetValue(name.GetStableHashCode(), def);
    public string GetString(int hash, string def = "") => GetValue(hash, def);
    public Vector3 GetVec3(string name, Vector3 def) => GetValue(name.GetStableHashCode(), def);
    public Vector3 GetVec3(int hash, Vector3 def) => GetValue(hash, def);
    public Quaternion GetQuaternion(string name, Quaternion def) => GetValue(name.GetStableHashCode(), def);
    public Quaternion GetQuaternion(int hash, Quaternion def) => GetValue(hash, def);
    public byte[] GetByteArray(string name, byte[] def = null) => GetValue(name.GetStableHashCode(), def);
    public byte[] GetByteArray(int hash, byte[] def = null) => GetValue(hash, def);
    public ZDOID GetZDOID(string name) => new ZDOID(GetLong(name + "_u"), (uint)GetLong(name + "_i"));
    public bool RemoveInt(int hash) => m_values.Remove((typeof(int), hash));
    public bool RemoveFloat(int hash) => m_values.Remove((typeof(float), hash));
    public bool RemoveLong(int hash) => m_values.Remove((typeof(long), hash));
}

public partial class ZDOMan
{
    public static ZDOMan instance;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly long m_sessionID;
    private uint m_nextUid = 1;

    public ZDOMan(long sessionID) { m_sessionID = sessionID; instance = this; Hook(); }
    public static long GetSessionID() => instance?.m_sessionID ?? 0;
    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++), position);
        zdo.SetOwnerInternal(m_sessionID);
        zdo.SetPrefab(prefabHash);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }
    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : m_objectsByID.TryGetValue(id, out ZDO z) ? z : null;
    /// <summary>The owner's destroy: the ZDO goes with the next destroy batch (ZDOMan.Sync.cs).</summary>
    public void DestroyZDO(ZDO zdo) { if (zdo != null && zdo.IsOwner() && !m_destroySendList.Contains(zdo.m_uid)) m_destroySendList.Add(zdo.m_uid); }
    public IEnumerable<ZDO> AllZDOs() => m_objectsByID.Values.ToArray();
}

public partial class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;
    public bool m_persistent = true;
    public bool m_distant;
    private readonly Dictionary<int, (string name, Delegate handler)> m_functions = new Dictionary<int, (string, Delegate)>();

    private void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        if (m_initZDO != null) { m_zdo = m_initZDO; m_initZDO = null; }
        else
        {
            string prefabName = Utils.GetPrefabName(gameObject);
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, prefabName.GetStableHashCode());
            m_zdo.SetRotation(transform.rotation);
            m_zdo.Persistent = m_persistent;
        }
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public bool HasOwner() => m_zdo != null && m_zdo.HasOwner();
    public void ClaimOwnership() { if (m_zdo != null) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    public string GetPrefabName() => Utils.GetPrefabName(gameObject);

    private void Add(string name, Delegate d) => m_functions[name.GetStableHashCode()] = (name, d);
    public void Register(string name, Action<long> f) => Add(name, f);
    public void Register<T>(string name, Action<long, T> f) => Add(name, f);
    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => Add(name, f);
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(m_zdo.GetOwner(), method, parameters);
    public void InvokeRPC(long targetID, string method, params object[] parameters)
        => ZRoutedRpc.instance?.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);
    internal void HandleRoutedRPC(ZRoutedRpc.RoutedRPCData data)
    {
        if (m_functions.TryGetValue(data.m_methodHash, out var f)) ZRoutedRpc.Invoke(f.name, f.handler, data.m_senderPeerID, data.m_parameters);
    }

    private void OnDestroy()
    {
        if (m_zdo == null) return;
        ZNetScene.instance?.RemoveInstance(m_zdo);
    }
}

public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs.Concat(m_nonNetViewPrefabs))
            if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }
    private void OnDestroy() { Shutdown(); if (instance == this) instance = null; }

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject go) ? go : null;
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public int GetPrefabHash(GameObject go) => go.name.GetStableHashCode();
    /// <summary>
    /// This always returns true here, while the game returns false while the zone around the point
    /// or its objects are still loading.
    /// </summary>
    public bool IsAreaReady(Vector3 point) => true;
    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);
    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView v) ? v : null;
    public GameObject FindInstance(ZDOID id) { ZNetView view = FindInstance(ZDOMan.instance?.GetZDO(id)); return view != null ? view.gameObject : null; }
    public GameObject FindInstance(ZDOID id, bool unused) => FindInstance(id);
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null && !view.IsOwner()) return;
        if (view != null && view.GetZDO() != null) ZDOMan.instance?.DestroyZDO(view.GetZDO());
        UnityEngine.Object.Destroy(go);
    }
}

public static partial class Utils
{
    /// <summary>The prefab's name of an instance: the object's name without "(Clone)".</summary>
    public static string GetPrefabName(GameObject go) => GetPrefabName(go.name);
    public static string GetPrefabName(string name)
    {
        int i = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (i >= 0 ? name.Substring(0, i) : name).Trim();
    }
    public static float DistanceXZ(Vector3 a, Vector3 b) { float dx = a.x - b.x, dz = a.z - b.z; return Mathf.Sqrt(dx * dx + dz * dz); }
}
