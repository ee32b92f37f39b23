using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// "Server map share": what each player explores goes to the server, which keeps it in its own file beside the world
    /// save and hands it back, as land explored by others, to the players it shares with (everyone, their guild, their
    /// party, or both) when they join and as they play; it only adds to maps. "Keep my map to myself" keeps a player's
    /// land (and markers) from being sent and lets nothing shared in.
    /// </summary>
    [HarmonyPatch]
    internal static partial class MapShare
    {
        public static ConfigEntry<bool> KeepMine;
        public static Synced<bool> Markers;
        public static Synced<string> Mode;

        private const string LandRpc = "MidgardPlus_MapShareLand";
        private const string SharedRpc = "MidgardPlus_MapShareShared";
        /// <summary>How often land goes to the server and back, in seconds.</summary>
        private const float Every = 5f;

        private static readonly AccessTools.FieldRef<Minimap, HashSet<Vector2Int>> Explored = AccessTools.FieldRefAccess<Minimap, HashSet<Vector2Int>>("m_explored");
        private static readonly Func<Minimap, int, int, bool> ExploreOthers = AccessTools.MethodDelegate<Func<Minimap, int, int, bool>>(AccessTools.Method(typeof(Minimap), "ExploreOthers"));

        /// <summary>Server: the land each player explored, by player id; and what each receiver has been given.</summary>
        private static readonly Dictionary<long, HashSet<Vector2Int>> Land = new Dictionary<long, HashSet<Vector2Int>>();
        private static readonly Dictionary<long, HashSet<Vector2Int>> Given = new Dictionary<long, HashSet<Vector2Int>>();
        /// <summary>Client: the land of this player already sent.</summary>
        private static readonly HashSet<Vector2Int> Sent = new HashSet<Vector2Int>();
        private static readonly List<(long sender, bool keep, List<Vector2Int> cells)> Waiting = new List<(long, bool, List<Vector2Int>)>();
        /// <summary>Server: the players who keep their map to themselves.</summary>
        private static readonly HashSet<long> Keeping = new HashSet<long>();
        private static ZRoutedRpc _registeredOn;
        private static float _next;
        private static bool _changed, _told;

        private static bool On => Mode != null && Mode.Value != "Off";
        private static bool Mine => KeepMine != null && KeepMine.Value;
        private static string FilePath => Path.Combine(Application.persistentDataPath, "worlds_local", ZNet.m_worldName + ".mapshare");

        public static void Tick()
        {
            if (ZNet.instance == null || ZRoutedRpc.instance == null) return;
            if (_registeredOn != ZRoutedRpc.instance) Start();
            if (!On || Time.time < _next) return;
            _next = Time.time + Every;
            MarkersOut();
            Player me = Player.m_localPlayer;
            List<Vector2Int> fresh = me != null && Minimap.instance != null && !Mine ? Explored(Minimap.instance).Where(Sent.Add).ToList() : new List<Vector2Int>();
            if (!ZNet.instance.IsServer())
            {
                if (fresh.Count > 0 || Mine != _told) ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), LandRpc, Mine, Pack(fresh));
                _told = Mine;
                return;
            }
            if (me != null) Take(me.GetPlayerID(), Mine, fresh);
            // Land from a player whose character has not reached the server yet waits for it.
            foreach ((long sender, bool keep, List<Vector2Int> cells) in Waiting.ToList())
            {
                long player = Parties.WhoSent(sender);
                if (player != 0L) Take(player, keep, cells);
                if (player != 0L || ZNet.instance.GetPeer(sender) == null) Waiting.Remove((sender, keep, cells));
            }
            if (_changed)
            {
                _changed = false;
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllLines(FilePath, Land.Select(p => p.Key + "|" + string.Join(" ", p.Value.Select(c => c.x + "," + c.y))));
            }
            // A player who left, or keeps their map, is given everything again when they come back or share again.
            HashSet<long> here = new HashSet<long>();
            if (me != null && here.Add(me.GetPlayerID()))
            {
                Give(me.GetPlayerID(), ZNet.GetUID());
                GiveMarkers(me.GetPlayerID(), ZNet.GetUID(), LocalAuthor);
            }
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                long player = Parties.WhoSent(peer.m_uid);
                if (!here.Add(player)) continue;
                Give(player, peer.m_uid);
                GiveMarkers(player, peer.m_uid, peer.m_socket.GetHostName());
            }
            foreach (long gone in Given.Keys.Where(p => !here.Contains(p) || Keeping.Contains(p)).ToList()) Given.Remove(gone);
            foreach (long gone in GivenMarkers.Keys.Where(p => !here.Contains(p) || Keeping.Contains(p)).ToList()) GivenMarkers.Remove(gone);
        }

        /// <summary>Server: a player who leaves is given everything again when they come back, however soon.</summary>
        [HarmonyPrefix, HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect))]
        private static void Left(ZNetPeer peer)
        {
            long player = Parties.WhoSent(peer.m_uid);
            Given.Remove(player);
            GivenMarkers.Remove(player);
        }

        /// <summary>A new session: its calls, and on a server the shared land kept for its world.</summary>
        private static void Start()
        {
            _registeredOn = ZRoutedRpc.instance;
            ZRoutedRpc.instance.Register<bool, ZPackage>(LandRpc, (sender, keep, pkg) => { if (ZNet.instance.IsServer()) Waiting.Add((sender, keep, Unpack(pkg))); });
            ZRoutedRpc.instance.Register<ZPackage>(SharedRpc, (sender, pkg) => { if (sender == ZRoutedRpc.instance.GetServerPeerID()) Show(Unpack(pkg)); });
            Land.Clear();
            Given.Clear();
            Waiting.Clear();
            Keeping.Clear();
            Sent.Clear();
            _told = false;
            _next = 0f;
            StartMarkers();
            if (!ZNet.instance.IsServer() || !File.Exists(FilePath)) return;
            foreach (string line in File.ReadAllLines(FilePath))
            {
                string[] parts = line.Split('|');
                if (parts.Length == 2 && long.TryParse(parts[0], out long player))
                    Land[player] = new HashSet<Vector2Int>(parts[1].Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(c => c.Split(',')).Select(c => new Vector2Int(int.Parse(c[0]), int.Parse(c[1]))));
            }
        }

        /// <summary>Server: a player's new land, and whether they keep their map to themselves.</summary>
        private static void Take(long player, bool keep, List<Vector2Int> cells)
        {
            if (keep) Keeping.Add(player);
            else Keeping.Remove(player);
            if (cells.Count == 0) return;
            if (!Land.TryGetValue(player, out HashSet<Vector2Int> land)) Land[player] = land = new HashSet<Vector2Int>();
            foreach (Vector2Int cell in cells) _changed |= land.Add(cell);
        }

        /// <summary>Whether the two players share their maps under the setting.</summary>
        private static bool Shares(long a, long b)
        {
            bool guild = Guilds.InGuild(b, Guilds.Table.Of(a)?.Id ?? 0L), party = Parties.Together(a, b);
            switch (Mode.Value)
            {
                case "Everyone": return true;
                case "Guild": return guild;
                case "Party": return party;
                default: return guild || party;
            }
        }

        /// <summary>Server: the land of those a player shares with that they have not been given yet.</summary>
        private static void Give(long player, long peer)
        {
            if (player == 0L || Keeping.Contains(player)) return;
            if (!Given.TryGetValue(player, out HashSet<Vector2Int> given)) Given[player] = given = new HashSet<Vector2Int>();
            List<Vector2Int> news = Land.Where(p => p.Key != player && Shares(player, p.Key)).SelectMany(p => p.Value).Where(given.Add).ToList();
            if (news.Count == 0) return;
            if (peer == ZNet.GetUID()) Show(news);
            else ZRoutedRpc.instance.InvokeRoutedRPC(peer, SharedRpc, Pack(news));
        }

        /// <summary>Shared land on this player's map, as land from a cartography table shows.</summary>
        private static void Show(List<Vector2Int> cells)
        {
            if (Mine || Minimap.instance == null) return;
            foreach (Vector2Int cell in cells) ExploreOthers(Minimap.instance, cell.x, cell.y);
        }

        private static ZPackage Pack(List<Vector2Int> cells)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(cells.Count);
            foreach (Vector2Int cell in cells)
            {
                pkg.Write(cell.x);
                pkg.Write(cell.y);
            }
            return pkg;
        }

        private static List<Vector2Int> Unpack(ZPackage pkg)
        {
            List<Vector2Int> cells = new List<Vector2Int>();
            for (int i = pkg.ReadInt(); i > 0; i--) cells.Add(new Vector2Int(pkg.ReadInt(), pkg.ReadInt()));
            return cells;
        }
    }
}
