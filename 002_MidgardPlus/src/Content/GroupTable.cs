using System;
using System.Collections.Generic;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// A table of player groups kept by the server (guilds, parties): each group has an id, a name and
    /// its members with a rank (0 member, 1 officer, 2 leader) and a shown name. The server changes it
    /// and sends the whole table to everyone; each peer reads its own copy.
    /// </summary>
    internal sealed class GroupTable
    {
        internal sealed class Group
        {
            public long Id;
            public string Name = "";
            public readonly Dictionary<long, int> Ranks = new Dictionary<long, int>();
            public readonly Dictionary<long, string> Names = new Dictionary<long, string>();
        }

        internal readonly Dictionary<long, Group> Groups = new Dictionary<long, Group>();
        /// <summary>Server only: an open invitation per invited player, to a group.</summary>
        internal readonly Dictionary<long, long> Invites = new Dictionary<long, long>();
        private long _nextId = 1;

        internal void Clear()
        {
            Groups.Clear();
            Invites.Clear();
            _nextId = 1;
        }

        internal Group Of(long playerId)
        {
            if (playerId == 0L) return null;
            foreach (Group group in Groups.Values)
                if (group.Ranks.ContainsKey(playerId)) return group;
            return null;
        }

        internal Group Named(string name)
        {
            foreach (Group group in Groups.Values)
                if (string.Equals(group.Name, name, StringComparison.OrdinalIgnoreCase)) return group;
            return null;
        }

        internal Group Create(string name, long leader, string leaderName)
        {
            Group group = new Group { Id = _nextId++, Name = name };
            group.Ranks[leader] = 2;
            group.Names[leader] = leaderName;
            Groups[group.Id] = group;
            return group;
        }

        /// <summary>Takes the player out; an emptied group ends, a leaderless one gets its longest-ranked member as leader.</summary>
        internal void Remove(long playerId)
        {
            Group group = Of(playerId);
            if (group == null) return;
            group.Ranks.Remove(playerId);
            group.Names.Remove(playerId);
            if (group.Ranks.Count == 0)
            {
                Groups.Remove(group.Id);
                return;
            }
            if (!group.Ranks.ContainsValue(2))
            {
                long heir = 0L;
                int best = -1;
                foreach (KeyValuePair<long, int> member in group.Ranks)
                    if (member.Value > best) { best = member.Value; heir = member.Key; }
                group.Ranks[heir] = 2;
            }
        }

        /// <summary>The member of the group with that shown name (any case), or 0.</summary>
        internal static long MemberNamed(Group group, string name)
        {
            foreach (KeyValuePair<long, string> member in group.Names)
                if (string.Equals(member.Value, name, StringComparison.OrdinalIgnoreCase)) return member.Key;
            return 0L;
        }

        internal void Write(ZPackage pkg)
        {
            pkg.Write(Groups.Count);
            foreach (Group group in Groups.Values)
            {
                pkg.Write(group.Id);
                pkg.Write(group.Name);
                pkg.Write(group.Ranks.Count);
                foreach (KeyValuePair<long, int> member in group.Ranks)
                {
                    pkg.Write(member.Key);
                    pkg.Write(member.Value);
                    pkg.Write(group.Names.TryGetValue(member.Key, out string shown) ? shown : "");
                }
            }
        }

        internal void Read(ZPackage pkg)
        {
            Groups.Clear();
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++)
            {
                Group group = new Group { Id = pkg.ReadLong(), Name = pkg.ReadString() };
                int members = pkg.ReadInt();
                for (int m = 0; m < members; m++)
                {
                    long id = pkg.ReadLong();
                    group.Ranks[id] = pkg.ReadInt();
                    group.Names[id] = pkg.ReadString();
                }
                Groups[group.Id] = group;
                _nextId = Math.Max(_nextId, group.Id + 1);
            }
        }
    }

    /// <summary>What guilds and parties share: asking the server, its answers, and the table it sends.</summary>
    internal static class Groups
    {
        private const char Gap = '\u001f';

        /// <summary>A line top left for the local player, from a text key.</summary>
        internal static void Say(string key, params object[] args)
        {
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, Loc.T(key, args));
        }

        /// <summary>Sends the command's words to the server.</summary>
        internal static void Ask(string rpc, string[] args)
        {
            if (ZRoutedRpc.instance == null) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(args.Length);
            foreach (string arg in args) pkg.Write(arg);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), rpc, pkg);
        }

        internal static string[] ReadArgs(ZPackage pkg)
        {
            int count = Mathf.Clamp(pkg.ReadInt(), 0, 16);
            string[] args = new string[count];
            for (int i = 0; i < count; i++) args[i] = pkg.ReadString();
            return args;
        }

        /// <summary>Server: an answer to the peer that asked.</summary>
        internal static void Tell(string rpc, long peer, string key, params object[] args)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(key);
            string[] words = new string[args.Length];
            for (int i = 0; i < args.Length; i++) words[i] = Convert.ToString(args[i], System.Globalization.CultureInfo.InvariantCulture);
            pkg.Write(string.Join(Gap.ToString(), words));
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, rpc, pkg);
        }

        /// <summary>Server: a line to a player by id, wherever they play from.</summary>
        internal static void TellPlayer(string rpc, long playerId, string key, params object[] args)
        {
            long peer = PeerOf(playerId);
            if (peer != 0L) Tell(rpc, peer, key, args);
        }

        internal static void OnTell(long sender, ZPackage pkg)
        {
            if (ZRoutedRpc.instance == null || sender != ZRoutedRpc.instance.GetServerPeerID()) return;
            string key = pkg.ReadString();
            string joined = pkg.ReadString();
            Say(key, joined.Length == 0 ? new object[0] : joined.Split(Gap));
        }

        /// <summary>Server: the whole table to everyone (the server's own copy is the table itself).</summary>
        internal static void Broadcast(string rpc, GroupTable table)
        {
            ZPackage pkg = new ZPackage();
            table.Write(pkg);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, rpc, pkg);
        }

        /// <summary>A client: the server's table replaces its copy.</summary>
        internal static void OnState(GroupTable table, long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || ZNet.instance.IsServer() || ZRoutedRpc.instance == null || sender != ZRoutedRpc.instance.GetServerPeerID()) return;
            table.Read(pkg);
        }

        /// <summary>Server: the player (the host's own or one connected) with that name, any case.</summary>
        internal static long PlayerNamed(string name, out string shown)
        {
            shown = name;
            Player me = Player.m_localPlayer;
            if (me != null && string.Equals(me.GetPlayerName(), name, StringComparison.OrdinalIgnoreCase))
            {
                shown = me.GetPlayerName();
                return me.GetPlayerID();
            }
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (!string.Equals(peer.m_playerName, name, StringComparison.OrdinalIgnoreCase)) continue;
                shown = peer.m_playerName;
                return Parties.WhoSent(peer.m_uid);
            }
            return 0L;
        }

        /// <summary>Server: the peer a player plays from (the server's own id for the host's player), or 0.</summary>
        internal static long PeerOf(long playerId)
        {
            if (Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == playerId) return ZNet.GetUID();
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                if (Parties.WhoSent(peer.m_uid) == playerId) return peer.m_uid;
            return 0L;
        }
    }
}
