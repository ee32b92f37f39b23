// Replacement for the ServerSync mod library: a ConfigSync holds a mod's synced values (config entries
// and custom values). The server (or a game with no server) is the source of truth; as each peer joins,
// the server sends it every value over the peer's ZRpc ("<name> ConfigSync"), and sends each later
// change to every peer. A client takes the server's values (firing ValueChanged / SettingChanged) and
// goes back to its own values when it leaves the server.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;

namespace ServerSync
{
    public partial class ConfigSync
    {
        private static readonly List<ConfigSync> All = new List<ConfigSync>();
        private static readonly List<ZNetPeer> Peers = new List<ZNetPeer>();
        private static bool patched;

        public readonly string Name;
        public string DisplayName;
        public string CurrentVersion;
        private readonly List<ISyncedValue> values = new List<ISyncedValue>();

        /// <summary>False while this process is a client that has taken the server's values.</summary>
        public bool IsSourceOfTruth { get; private set; } = true;

        public ConfigSync(string name)
        {
            Name = name;
            All.Add(this);
            if (!patched)
            {
                patched = true;
                Harmony harmony = new Harmony("ServerSync");
                harmony.Patch(AccessTools.DeclaredMethod(typeof(ZRoutedRpc), nameof(ZRoutedRpc.AddPeer), new[] { typeof(ZNetPeer) }),
                    postfix: new HarmonyMethod(typeof(ConfigSync), nameof(OnAddPeer)));
                harmony.Patch(AccessTools.DeclaredMethod(typeof(ZRoutedRpc), nameof(ZRoutedRpc.RemovePeer), new[] { typeof(ZNetPeer) }),
                    prefix: new HarmonyMethod(typeof(ConfigSync), nameof(OnRemovePeer)));
            }
        }

        private string RpcName => Name + " ConfigSync";

        /// <summary>Makes a config entry server-authoritative.</summary>
        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> entry)
        {
            SyncedConfigEntry<T> synced = new SyncedConfigEntry<T>(this, entry);
            values.Add(synced);
            entry.SettingChanged += (_, _) => synced.LocalChanged();
            return synced;
        }

        internal void Add(ISyncedValue value) => values.Add(value);

        private static bool IsServer => ZNet.instance == null || ZNet.instance.IsServer();

        /// <summary>The server sends a changed value to every peer.</summary>
        internal void Broadcast(ISyncedValue value)
        {
            if (!IsSourceOfTruth || !IsServer || ZNet.instance == null) return;
            foreach (ZNetPeer peer in Peers.ToArray())
                if (peer.IsReady()) Send(peer, new[] { value });
        }

        private void Send(ZNetPeer peer, IEnumerable<ISyncedValue> sent)
        {
            ZPackage pkg = new ZPackage();
            ISyncedValue[] list = sent.ToArray();
            pkg.Write(list.Length);
            foreach (ISyncedValue value in list)
            {
                pkg.Write(value.Identifier);
                pkg.Write(value.Serialize());
            }
            peer.m_rpc.Invoke(RpcName, pkg);
        }

        private void Receive(ZRpc rpc, ZPackage pkg)
        {
            // Only a client takes values, and only from its server.
            if (IsServer || ZNet.instance.GetPeer(rpc)?.m_server != true) return;
            int count = pkg.ReadInt();
            List<(ISyncedValue value, string text)> received = new List<(ISyncedValue, string)>();
            for (int i = 0; i < count; i++)
            {
                string id = pkg.ReadString();
                string text = pkg.ReadString();
                ISyncedValue value = values.FirstOrDefault(v => v.Identifier == id);
                if (value != null) received.Add((value, text));
            }
            IsSourceOfTruth = false;
            foreach ((ISyncedValue value, string text) in received) value.ApplyRemote(text);
        }

        private void ResetToLocal()
        {
            if (IsSourceOfTruth) return;
            IsSourceOfTruth = true;
            foreach (ISyncedValue value in values) value.RestoreLocal();
        }

        private static void OnAddPeer(ZNetPeer peer)
        {
            if (!Peers.Contains(peer)) Peers.Add(peer);
            foreach (ConfigSync sync in All)
            {
                ConfigSync self = sync;
                peer.m_rpc.Register<ZPackage>(self.RpcName, self.Receive);
                if (IsServer && self.values.Count > 0) self.Send(peer, self.values);
            }
        }

        private static void OnRemovePeer(ZNetPeer peer)
        {
            Peers.Remove(peer);
            if (peer.m_server)
                foreach (ConfigSync sync in All) sync.ResetToLocal();
        }

        internal static string Write(object value) => value switch
        {
            null => "",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };

        internal static T Read<T>(string text)
        {
            Type t = typeof(T);
            if (t == typeof(string)) return (T)(object)text;
            if (t.IsEnum) return (T)Enum.Parse(t, text);
            return (T)Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
        }
    }

    internal interface ISyncedValue
    {
        string Identifier { get; }
        string Serialize();
        void ApplyRemote(string text);
        void RestoreLocal();
    }

    /// <summary>A config entry whose server value rules the clients.</summary>
    public sealed partial class SyncedConfigEntry<T> : ISyncedValue
    {
        private readonly ConfigSync sync;
        public readonly ConfigEntry<T> SourceConfig;
        public bool SynchronizedConfig = true;
        private bool applying;
        private bool hasLocal;
        private T local;

        internal SyncedConfigEntry(ConfigSync sync, ConfigEntry<T> entry) { this.sync = sync; SourceConfig = entry; }

        public string Identifier => SourceConfig.Definition.Section + "." + SourceConfig.Definition.Key;
        public string Serialize() => ConfigSync.Write(SourceConfig.Value);

        internal void LocalChanged()
        {
            if (applying || !SynchronizedConfig) return;
            if (!sync.IsSourceOfTruth) { local = SourceConfig.Value; hasLocal = true; return; }
            sync.Broadcast(this);
        }

        public void ApplyRemote(string text)
        {
            if (!SynchronizedConfig) return;
            if (!hasLocal) { local = SourceConfig.Value; hasLocal = true; }
            applying = true;
            try { SourceConfig.Value = ConfigSync.Read<T>(text); }
            finally { applying = false; }
        }

        public void RestoreLocal()
        {
            if (!hasLocal) return;
            hasLocal = false;
            applying = true;
            try { SourceConfig.Value = local; }
            finally { applying = false; }
        }
    }

    /// <summary>A value a mod keeps in sync itself: the server's assignment reaches every client.</summary>
    public sealed partial class CustomSyncedValue<T> : ISyncedValue
    {
        private readonly ConfigSync sync;
        private T value;

        public string Identifier { get; }
        /// <summary>The client's own value while the server's value rules; null otherwise.</summary>
        public object LocalBaseValue { get; private set; }
        public event Action ValueChanged;

        public CustomSyncedValue(ConfigSync configSync, string identifier, T value = default)
        {
            sync = configSync;
            Identifier = identifier;
            this.value = value;
            configSync.Add(this);
        }

        public T Value
        {
            get => value;
            set
            {
                this.value = value;
                sync.Broadcast(this);
                ValueChanged?.Invoke();
            }
        }

        /// <summary>Sets the value where this process rules it; a client that follows the server keeps it as its local value.</summary>
        public void AssignLocalValue(T local)
        {
            if (sync.IsSourceOfTruth) Value = local;
            else LocalBaseValue = local;
        }

        public string Serialize() => ConfigSync.Write(value);

        public void ApplyRemote(string text)
        {
            LocalBaseValue ??= value;
            value = ConfigSync.Read<T>(text);
            ValueChanged?.Invoke();
        }

        public void RestoreLocal()
        {
            if (LocalBaseValue == null) return;
            value = (T)LocalBaseValue;
            LocalBaseValue = null;
            ValueChanged?.Invoke();
        }
    }
}
