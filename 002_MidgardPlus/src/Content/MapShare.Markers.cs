using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// "Server map shares markers": with Server map share on, the markers players place (not death markers) go to the
    /// server, which keeps them in a file beside the world save and hands them to the same people as the land, and
    /// to their placer again on a later join. Only the placer takes one away from the server; removing someone
    /// else's marker only takes it off your own map.
    /// </summary>
    internal static partial class MapShare
    {
        private const string MarkersRpc = "MidgardPlus_MapShareMarkers";
        private const string SharedMarkersRpc = "MidgardPlus_MapShareSharedMarkers";

        private sealed class Marker
        {
            public string Author;
            public long Player;
            public Vector3 Pos;
            public Minimap.PinType Type;
            public string Name;
            public string Key => Of(Type, Pos, Name);
        }

        /// <summary>Server: the markers kept, and which markers each receiver has been given.</summary>
        private static readonly List<Marker> Kept = new List<Marker>();
        private static readonly Dictionary<long, HashSet<string>> GivenMarkers = new Dictionary<long, HashSet<string>>();
        /// <summary>This player's own markers as the server knows them.</summary>
        private static readonly HashSet<string> KnownMarkers = new HashSet<string>();
        private static bool _markersChanged;

        private static bool MarkersOn => On && Markers != null && Markers.Value;
        private static readonly Minimap.PinType[] Placed = { Minimap.PinType.Icon0, Minimap.PinType.Icon1, Minimap.PinType.Icon2, Minimap.PinType.Icon3, Minimap.PinType.Icon4 };
        private static string MarkersPath => Path.Combine(Application.persistentDataPath, "worlds_local", ZNet.m_worldName + ".mapmarkers");
        private static string LocalAuthor => UserInfo.GetLocalUser().UserId.ToString();

        private static string Of(Minimap.PinType type, Vector3 pos, string name) => (int)type + "|" + Mathf.RoundToInt(pos.x) + "|" + Mathf.RoundToInt(pos.z) + "|" + name;

        /// <summary>The markers this player placed: saved pins of the placeable kinds that did not come from someone else.</summary>
        private static List<Minimap.PinData> OwnPins() => Minimap.instance.GetAllPins()
            .Where(p => p.m_save && p.m_ownerID == 0L && Placed.Contains(p.m_type)).ToList();

        private static void StartMarkers()
        {
            ZRoutedRpc.instance.Register<ZPackage, ZPackage>(MarkersRpc, (sender, added, removed) =>
            {
                if (ZNet.instance.IsServer() && ZNet.instance.GetPeer(sender) is ZNetPeer peer) TakeMarkers(peer.m_socket.GetHostName(), Parties.WhoSent(sender), UnpackMarkers(added).Select(m => m.Item1).ToList(), UnpackMarkers(removed).Select(m => m.Item1).ToList());
            });
            ZRoutedRpc.instance.Register<ZPackage>(SharedMarkersRpc, (sender, pkg) => { if (sender == ZRoutedRpc.instance.GetServerPeerID()) ShowMarkers(UnpackMarkers(pkg)); });
            Kept.Clear();
            GivenMarkers.Clear();
            KnownMarkers.Clear();
            if (!ZNet.instance.IsServer() || !File.Exists(MarkersPath)) return;
            foreach (string line in File.ReadAllLines(MarkersPath))
            {
                string[] p = line.Split('|', 6);
                if (p.Length == 6 && long.TryParse(p[1], out long player) && int.TryParse(p[2], out int type))
                    Kept.Add(new Marker { Author = p[0], Player = player, Type = (Minimap.PinType)type, Pos = new Vector3(float.Parse(p[3], System.Globalization.CultureInfo.InvariantCulture), 0f, float.Parse(p[4], System.Globalization.CultureInfo.InvariantCulture)), Name = p[5] });
            }
        }

        /// <summary>This player's markers placed or taken away since the last time go to the server.</summary>
        private static void MarkersOut()
        {
            Player me = Player.m_localPlayer;
            if (!MarkersOn || Mine || me == null || Minimap.instance == null) return;
            List<Marker> own = OwnPins().Select(p => new Marker { Pos = p.m_pos, Type = p.m_type, Name = p.m_name }).ToList();
            List<Marker> added = own.Where(m => !KnownMarkers.Contains(m.Key)).ToList();
            List<string> keys = own.Select(m => m.Key).ToList();
            List<Marker> removed = KnownMarkers.Where(k => !keys.Contains(k)).Select(FromKey).ToList();
            KnownMarkers.Clear();
            KnownMarkers.UnionWith(keys);
            if (added.Count == 0 && removed.Count == 0) return;
            if (ZNet.instance.IsServer()) TakeMarkers(LocalAuthor, me.GetPlayerID(), added, removed);
            else ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), MarkersRpc, PackMarkers(added, 0L), PackMarkers(removed, 0L));
        }

        /// <summary>Server: a player's new markers, and those they took away (only their own go).</summary>
        private static void TakeMarkers(string author, long player, List<Marker> added, List<Marker> removed)
        {
            if (!MarkersOn) return;
            foreach (Marker marker in removed) _markersChanged |= Kept.RemoveAll(m => m.Author == author && m.Key == marker.Key) > 0;
            if (!GivenMarkers.TryGetValue(player, out HashSet<string> given)) GivenMarkers[player] = given = new HashSet<string>();
            foreach (Marker marker in added.Where(a => !Kept.Any(m => m.Author == author && m.Key == a.Key)))
            {
                Kept.Add(new Marker { Author = author, Player = player, Pos = marker.Pos, Type = marker.Type, Name = marker.Name });
                given.Add(marker.Key);
                _markersChanged = true;
            }
            if (!_markersChanged) return;
            _markersChanged = false;
            Directory.CreateDirectory(Path.GetDirectoryName(MarkersPath));
            File.WriteAllLines(MarkersPath, Kept.Select(m => string.Join("|", m.Author, m.Player, (int)m.Type,
                m.Pos.x.ToString(System.Globalization.CultureInfo.InvariantCulture), m.Pos.z.ToString(System.Globalization.CultureInfo.InvariantCulture), m.Name)));
        }

        /// <summary>Server: the markers a player has not been given yet: their own, and those of the players they share with.</summary>
        private static void GiveMarkers(long player, long peer, string author)
        {
            if (!MarkersOn || player == 0L || Keeping.Contains(player)) return;
            if (!GivenMarkers.TryGetValue(player, out HashSet<string> given)) GivenMarkers[player] = given = new HashSet<string>();
            List<Marker> news = Kept.Where(m => (m.Author == author || m.Player != player && Shares(player, m.Player)) && given.Add(m.Key)).ToList();
            if (news.Count == 0) return;
            List<(Marker, bool)> tagged = news.Select(m => (m, m.Author == author)).ToList();
            if (peer == ZNet.GetUID()) ShowMarkers(tagged.Select(t => (t.Item1, t.Item2 ? 0L : t.Item1.Player)).ToList());
            else
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(tagged.Count);
                foreach ((Marker m, bool own) in tagged) Write(pkg, m, own ? 0L : m.Player);
                ZRoutedRpc.instance.InvokeRoutedRPC(peer, SharedMarkersRpc, pkg);
            }
        }

        /// <summary>Markers from the server on this player's map: their own as their own, others' as someone else's.</summary>
        private static void ShowMarkers(List<(Marker marker, long from)> markers)
        {
            if (Mine || Minimap.instance == null) return;
            foreach ((Marker m, long from) in markers)
            {
                if (from == 0L) KnownMarkers.Add(m.Key);
                if (Minimap.instance.GetAllPins().Any(p => Of(p.m_type, p.m_pos, p.m_name) == m.Key)) continue;
                Minimap.instance.AddPin(m.Pos, m.Type, m.Name, true, false, from);
            }
        }

        private static Marker FromKey(string key)
        {
            string[] p = key.Split('|', 4);
            return new Marker { Type = (Minimap.PinType)int.Parse(p[0]), Pos = new Vector3(int.Parse(p[1]), 0f, int.Parse(p[2])), Name = p[3] };
        }

        private static void Write(ZPackage pkg, Marker m, long from)
        {
            pkg.Write(m.Pos);
            pkg.Write((int)m.Type);
            pkg.Write(m.Name ?? "");
            pkg.Write(from);
        }

        private static ZPackage PackMarkers(List<Marker> markers, long from)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(markers.Count);
            foreach (Marker m in markers) Write(pkg, m, from);
            return pkg;
        }

        private static List<(Marker, long)> UnpackMarkers(ZPackage pkg)
        {
            List<(Marker, long)> markers = new List<(Marker, long)>();
            for (int i = pkg.ReadInt(); i > 0; i--) markers.Add((new Marker { Pos = pkg.ReadVector3(), Type = (Minimap.PinType)pkg.ReadInt(), Name = pkg.ReadString() }, pkg.ReadLong()));
            return markers;
        }
    }
}
