using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// Parties ("groups"): a few players who play together. The server keeps them; "/party invite name",
    /// "/party accept", "/party leave", "/party kick name" and "/party" (who is in it) change and show
    /// them. Party members may share wards and do not hurt each other, each by its setting.
    /// </summary>
    internal static partial class Parties
    {
        internal const string AskRpc = "MidgardPlus_PartyAsk";
        internal const string StateRpc = "MidgardPlus_PartyState";
        internal const string TellRpc = "MidgardPlus_PartyTell";

        public static Synced<bool> Enabled;
        public static Synced<int> SizeLimit;
        public static Synced<bool> ShareWards;
        public static Synced<bool> NoFriendlyFire;
        public static Synced<bool> ForceMapVisibility;

        /// <summary>The ward's ZDO flag: the creator keeps it out of their group's reach.</summary>
        public static string ExcludedKey = "MP_WardGroupExcluded";

        internal static readonly GroupTable Table = new GroupTable();

        public static bool On => Enabled != null && Enabled.Value;

        /// <summary>The ward's access cycle offers "my group" while party members share wards.</summary>
        public static bool WardToggleShown => On && ShareWards != null && ShareWards.Value;

        /// <summary>The key that cycles a ward's access, as the hints show it.</summary>
        public static string KeyText() => ZInput.instance.GetBoundKeyString("AltPlace");

        /// <summary>Who sent a routed call: their player id, their name and their connection (null for the host's own player).</summary>
        public static bool Identify(long sender, out long playerId, out string name, out ZNetPeer peer)
        {
            playerId = 0L;
            name = "";
            peer = null;
            if (ZNet.instance == null) return false;
            Player me = Player.m_localPlayer;
            if (sender == ZNet.GetUID() || (ZRoutedRpc.instance != null && sender == ZRoutedRpc.instance.GetServerPeerID() && ZNet.instance.IsServer()))
            {
                if (me == null) return false;
                playerId = me.GetPlayerID();
                name = me.GetPlayerName();
                return playerId != 0L;
            }
            peer = ZNet.instance.GetPeer(sender);
            ZDO body = peer != null && ZDOMan.instance != null ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
            if (body == null) return false;
            playerId = body.GetLong(ZDOVars.s_playerID, 0L);
            name = peer.m_playerName;
            return playerId != 0L;
        }

        /// <summary>The sender's player id, or 0 when it cannot be told.</summary>
        public static long WhoSent(long sender) => Identify(sender, out long playerId, out _, out _) ? playerId : 0L;

        /// <summary>Whether the two players are in one party.</summary>
        public static bool Together(long a, long b)
        {
            if (!On || a == 0L || b == 0L) return false;
            GroupTable.Group party = Table.Of(a);
            return party != null && party.Ranks.ContainsKey(b);
        }

        /// <summary>A "/party ..." line: asks the server.</summary>
        public static void Run(string[] args)
        {
            if (!On)
            {
                Groups.Say("party_off");
                return;
            }
            if (args.Length == 0)
            {
                GroupTable.Group mine = Player.m_localPlayer != null ? Table.Of(Player.m_localPlayer.GetPlayerID()) : null;
                if (mine == null) Groups.Say("party_none");
                else Groups.Say("party_info", mine.Name, string.Join(", ", mine.Names.Values));
                return;
            }
            Groups.Ask(AskRpc, args);
        }

        internal static void RegisterRpcs()
        {
            ZRoutedRpc.instance.Register<ZPackage>(AskRpc, OnAsk);
            ZRoutedRpc.instance.Register<ZPackage>(StateRpc, (sender, pkg) => Groups.OnState(Table, sender, pkg));
            ZRoutedRpc.instance.Register<ZPackage>(TellRpc, Groups.OnTell);
        }

        /// <summary>Server: one party command from a player.</summary>
        private static void OnAsk(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !On || !Identify(sender, out long me, out string myName, out _)) return;
            string[] args = Groups.ReadArgs(pkg);
            string verb = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            string target = args.Length > 1 ? string.Join(" ", args, 1, args.Length - 1) : "";
            GroupTable.Group party = Table.Of(me);
            switch (verb)
            {
                case "invite":
                {
                    long invited = Groups.PlayerNamed(target, out string invitedName);
                    if (invited == 0L) { Groups.Tell(TellRpc, sender, "party_no_player", target); return; }
                    if (Table.Of(invited) != null) { Groups.Tell(TellRpc, sender, "party_already", invitedName); return; }
                    if (party == null) party = Table.Create(myName, me, myName);
                    if (party.Ranks.Count >= Limit()) { Groups.Tell(TellRpc, sender, "party_full", Limit()); return; }
                    Table.Invites[invited] = party.Id;
                    Groups.Tell(TellRpc, sender, "party_invited", invitedName);
                    Groups.TellPlayer(TellRpc, invited, "party_invite_got", myName);
                    break;
                }
                case "accept":
                {
                    if (!Table.Invites.TryGetValue(me, out long id) || !Table.Groups.TryGetValue(id, out GroupTable.Group joining)) { Groups.Tell(TellRpc, sender, "party_no_invite"); return; }
                    if (joining.Ranks.Count >= Limit()) { Groups.Tell(TellRpc, sender, "party_full", Limit()); return; }
                    Table.Invites.Remove(me);
                    Table.Remove(me);
                    joining.Ranks[me] = 0;
                    joining.Names[me] = myName;
                    Groups.Tell(TellRpc, sender, "party_joined", joining.Name);
                    break;
                }
                case "leave":
                    if (party == null) { Groups.Tell(TellRpc, sender, "party_none"); return; }
                    Table.Remove(me);
                    Groups.Tell(TellRpc, sender, "party_left", party.Name);
                    break;
                case "kick":
                {
                    long kicked = party != null ? GroupTable.MemberNamed(party, target) : 0L;
                    if (party == null || party.Ranks[me] < 2 || kicked == 0L || kicked == me) { Groups.Tell(TellRpc, sender, "party_not_allowed"); return; }
                    Table.Remove(kicked);
                    Groups.Tell(TellRpc, sender, "party_kicked", target);
                    Groups.TellPlayer(TellRpc, kicked, "party_left", party.Name);
                    break;
                }
                default:
                    Groups.Tell(TellRpc, sender, "party_usage");
                    return;
            }
            Groups.Broadcast(StateRpc, Table);
        }

        private static int Limit() => Mathf.Max(2, SizeLimit != null ? SizeLimit.Value : 5);
    }
}
