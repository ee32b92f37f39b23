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
    /// Guilds: named, lasting groups of players with ranks (member, officer, leader), kept by the server.
    /// "/guild create name", "/guild invite name", "/guild accept", "/guild leave", "/guild kick name",
    /// "/guild promote name", "/guild demote name" and "/guild" (who is in it). Guild members may share
    /// wards and do not hurt each other, each by its setting; the same goes for party members.
    /// </summary>
    internal static partial class Guilds
    {
        internal const string AskRpc = "MidgardPlus_GuildAsk";
        internal const string StateRpc = "MidgardPlus_GuildState";
        internal const string TellRpc = "MidgardPlus_GuildTell";
        private const int MaxName = 24;

        public static Synced<bool> Enabled;
        public static Synced<int> SizeLimit;
        public static Synced<bool> ShareWards;
        public static Synced<bool> NoFriendlyFire;
        public static Synced<bool> GroupShareWards;
        public static Synced<bool> GroupNoFriendlyFire;

        internal static readonly GroupTable Table = new GroupTable();
        private static ZRoutedRpc _registeredOn;
        private static int _peersSeen = -1;
        private static bool _tickFailed;

        public static bool On => Enabled != null && Enabled.Value;

        /// <summary>The local player's guild id, or 0.</summary>
        public static long MyGuildId => Mine() != null ? Mine().Id : 0L;
        /// <summary>The local player's rank in their guild: 0 member, 1 officer, 2 leader.</summary>
        public static int MyRank => Mine() != null && Mine().Ranks.TryGetValue(Player.m_localPlayer.GetPlayerID(), out int rank) ? rank : 0;
        /// <summary>The local player's guild name, or empty.</summary>
        public static string MyGuild => Mine() != null ? Mine().Name : "";

        private static GroupTable.Group Mine() => On && Player.m_localPlayer != null ? Table.Of(Player.m_localPlayer.GetPlayerID()) : null;

        public static bool InGuild(long playerId, long guild)
        {
            return On && guild != 0L && Table.Groups.TryGetValue(guild, out GroupTable.Group group) && group.Ranks.ContainsKey(playerId);
        }

        /// <summary>The player's rank in the guild as the server holds it, or -1 when not a member.</summary>
        public static int ServerRank(long playerId, long guild)
        {
            return Table.Groups.TryGetValue(guild, out GroupTable.Group group) && group.Ranks.TryGetValue(playerId, out int rank) ? rank : -1;
        }

        /// <summary>Whether the two players are in one guild.</summary>
        private static bool SameGuild(long a, long b)
        {
            GroupTable.Group guild = On && a != 0L ? Table.Of(a) : null;
            return guild != null && b != 0L && guild.Ranks.ContainsKey(b);
        }

        /// <summary>A "/guild ..." line: shown at once or asked of the server.</summary>
        public static void Run(string[] args)
        {
            if (!On)
            {
                Groups.Say("guild_off");
                return;
            }
            if (args.Length == 0)
            {
                GroupTable.Group mine = Mine();
                if (mine == null) Groups.Say("guild_none");
                else Groups.Say("guild_info", mine.Name, string.Join(", ", mine.Names.Values));
                return;
            }
            Groups.Ask(AskRpc, args);
        }

        /// <summary>The guild and party calls, once for each session.</summary>
        public static void RegisterRpcs()
        {
            if (ZRoutedRpc.instance == null || _registeredOn == ZRoutedRpc.instance) return;
            _registeredOn = ZRoutedRpc.instance;
            ZRoutedRpc.instance.Register<ZPackage>(AskRpc, OnAsk);
            ZRoutedRpc.instance.Register<ZPackage>(StateRpc, (sender, pkg) => Groups.OnState(Table, sender, pkg));
            ZRoutedRpc.instance.Register<ZPackage>(TellRpc, Groups.OnTell);
            Parties.RegisterRpcs();
        }

        /// <summary>Server: when someone joins, everyone gets the tables again, the newcomer included.</summary>
        public static void Tick()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null || _registeredOn != ZRoutedRpc.instance) return;
            int peers = ZNet.instance.GetPeers().Count;
            if (peers == _peersSeen) return;
            bool joined = peers > _peersSeen;
            _peersSeen = peers;
            if (!joined) return;
            Groups.Broadcast(StateRpc, Table);
            Groups.Broadcast(Parties.StateRpc, Parties.Table);
        }

        public static void TickFailed(Exception ex)
        {
            if (_tickFailed) return;
            _tickFailed = true;
            Plugin.Log.LogError("Guilds stopped keeping up after an error: " + ex);
        }

        /// <summary>Leaving the game: nothing of this session's guilds and parties is kept.</summary>
        public static void Reset()
        {
            Table.Clear();
            Parties.Table.Clear();
            _registeredOn = null;
            _peersSeen = -1;
            _tickFailed = false;
        }

        /// <summary>A hit between two players of one guild (or party, or group) whose friendly fire is off is dropped.</summary>
        public static bool BlocksHit(Character instance, HitData hit)
        {
            if (!(instance is Player victim) || hit == null) return false;
            Player attacker = hit.GetAttacker() as Player;
            if (attacker == null || attacker == victim) return false;
            long a = attacker.GetPlayerID(), b = victim.GetPlayerID();
            if (NoFriendlyFire != null && NoFriendlyFire.Value && SameGuild(a, b)) return true;
            bool partyGuard = (Parties.NoFriendlyFire != null && Parties.NoFriendlyFire.Value) || (GroupNoFriendlyFire != null && GroupNoFriendlyFire.Value);
            return partyGuard && Parties.Together(a, b);
        }

        /// <summary>Whether the ward lets the player in through a guild or party: a guild-bound ward, or the creator's guild or party with sharing on.</summary>
        public static bool WardLetsIn(PrivateArea instance, long playerID)
        {
            if (instance == null || playerID == 0L) return false;
            if (GuildWards.LetsIn(instance, playerID)) return true;
            Piece piece = instance.GetComponent<Piece>();
            long creator = piece != null ? piece.GetCreator() : 0L;
            if (creator == 0L || creator == playerID) return false;
            if (ShareWards != null && ShareWards.Value && SameGuild(creator, playerID)) return true;
            ZNetView view = instance.GetComponent<ZNetView>();
            bool excluded = view != null && view.IsValid() && view.GetZDO().GetBool(Parties.ExcludedKey, false);
            bool groupShare = Parties.WardToggleShown || (GroupShareWards != null && GroupShareWards.Value);
            return groupShare && !excluded && Parties.Together(creator, playerID);
        }

        /// <summary>The ward's hover text with its guild lines.</summary>
        public static string WardHover(PrivateArea instance, string result)
        {
            string text = result;
            GuildWards.Hover(instance, ref text);
            return text;
        }

        /// <summary>Server: one guild command from a player.</summary>
        private static void OnAsk(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !On || !Parties.Identify(sender, out long me, out string myName, out _)) return;
            string[] args = Groups.ReadArgs(pkg);
            string verb = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            string target = args.Length > 1 ? string.Join(" ", args, 1, args.Length - 1).Trim() : "";
            GroupTable.Group guild = Table.Of(me);
            int myRank = guild != null ? guild.Ranks[me] : -1;
            switch (verb)
            {
                case "create":
                    if (guild != null) { Groups.Tell(TellRpc, sender, "guild_already", guild.Name); return; }
                    if (target.Length == 0 || target.Length > MaxName) { Groups.Tell(TellRpc, sender, "guild_usage"); return; }
                    if (Table.Named(target) != null) { Groups.Tell(TellRpc, sender, "guild_name_taken", target); return; }
                    Table.Create(target, me, myName);
                    Groups.Tell(TellRpc, sender, "guild_created", target);
                    break;
                case "invite":
                {
                    if (guild == null || myRank < 1) { Groups.Tell(TellRpc, sender, "guild_not_allowed"); return; }
                    long invited = Groups.PlayerNamed(target, out string invitedName);
                    if (invited == 0L) { Groups.Tell(TellRpc, sender, "guild_no_player", target); return; }
                    if (Table.Of(invited) != null) { Groups.Tell(TellRpc, sender, "guild_already_other", invitedName); return; }
                    Table.Invites[invited] = guild.Id;
                    Groups.Tell(TellRpc, sender, "guild_invited", invitedName, guild.Name);
                    Groups.TellPlayer(TellRpc, invited, "guild_invite_got", myName, guild.Name);
                    break;
                }
                case "accept":
                {
                    if (guild != null) { Groups.Tell(TellRpc, sender, "guild_already", guild.Name); return; }
                    if (!Table.Invites.TryGetValue(me, out long id) || !Table.Groups.TryGetValue(id, out GroupTable.Group joining)) { Groups.Tell(TellRpc, sender, "guild_no_invite"); return; }
                    if (joining.Ranks.Count >= Limit()) { Groups.Tell(TellRpc, sender, "guild_full", Limit()); return; }
                    Table.Invites.Remove(me);
                    joining.Ranks[me] = 0;
                    joining.Names[me] = myName;
                    Groups.Tell(TellRpc, sender, "guild_joined", joining.Name);
                    break;
                }
                case "leave":
                    if (guild == null) { Groups.Tell(TellRpc, sender, "guild_none"); return; }
                    Table.Remove(me);
                    Groups.Tell(TellRpc, sender, "guild_left", guild.Name);
                    break;
                case "kick":
                case "promote":
                case "demote":
                {
                    long other = guild != null ? GroupTable.MemberNamed(guild, target) : 0L;
                    // Only a higher rank acts on a lower one; promoting stops below leader.
                    if (other == 0L || other == me || guild.Ranks[other] >= myRank || (verb == "promote" && guild.Ranks[other] + 1 >= myRank && myRank < 2) || (verb == "demote" && guild.Ranks[other] == 0))
                    {
                        Groups.Tell(TellRpc, sender, "guild_not_allowed");
                        return;
                    }
                    if (verb == "kick")
                    {
                        Table.Remove(other);
                        Groups.TellPlayer(TellRpc, other, "guild_left", guild.Name);
                    }
                    else guild.Ranks[other] = Mathf.Clamp(guild.Ranks[other] + (verb == "promote" ? 1 : -1), 0, 1);
                    Groups.Tell(TellRpc, sender, verb == "kick" ? "guild_kicked" : verb == "promote" ? "guild_promoted" : "guild_demoted", target);
                    break;
                }
                default:
                    Groups.Tell(TellRpc, sender, "guild_usage");
                    return;
            }
            Groups.Broadcast(StateRpc, Table);
        }

        private static int Limit() => Mathf.Max(2, SizeLimit != null ? SizeLimit.Value : 20);
    }
}
