using System.Collections.Generic;
using HarmonyLib;

namespace MidgardPlus.Content
{
    /// <summary>
    /// What the server's Discord feed tells of as it happens: players joining and leaving, deaths
    /// (with the killer when a player did it) and boss kills, each under its own setting.
    /// </summary>
    [HarmonyPatch]
    internal static class DiscordPosts
    {
        /// <summary>"Post joins and leaves".</summary>
        internal static Synced<bool> Joins;

        /// <summary>"Post deaths".</summary>
        internal static Synced<bool> Deaths;

        /// <summary>"Post boss kills".</summary>
        internal static Synced<bool> Bosses;

        // The peers whose joining was told, so a peer turned away at the door is never told as leaving.
        private static readonly HashSet<long> Told = new HashSet<long>();

        private static bool On(Synced<bool> setting) => setting != null && setting.Value;

        /// <summary>Whether a death or a boss kill of that kind is posted, so a client reports it to the server.</summary>
        internal static bool Wants(string kind) => kind == "death" ? On(Deaths) : kind == "boss" && On(Bosses);

        /// <summary>Server: a death or a boss kill the board heard of.</summary>
        internal static void Tell(string kind, string player, string what, string other)
        {
            if (kind == "death" && On(Deaths))
            {
                DiscordFeed.Post(string.IsNullOrEmpty(other) || other == player
                    ? DiscordFeed.Name(player) + " died."
                    : DiscordFeed.Name(player) + " was killed by " + DiscordFeed.Name(other) + ".");
            }
            else if (kind == "boss" && On(Bosses))
            {
                string boss = Localization.instance != null ? Localization.instance.Localize(what ?? "") : what;
                DiscordFeed.Post(DiscordFeed.Name(player) + " felled " + DiscordFeed.Name(boss) + ".");
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
        private static void Joined(ZNet __instance, ZRpc rpc)
        {
            ZNetPeer peer = __instance.IsServer() ? __instance.GetPeer(rpc) : null;
            if (peer != null && !string.IsNullOrEmpty(peer.m_playerName) && On(Joins) && DiscordFeed.Active && Told.Add(peer.m_uid))
            {
                DiscordFeed.Post(DiscordFeed.Name(peer.m_playerName) + " joined.");
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect))]
        private static void Left(ZNet __instance, ZNetPeer peer)
        {
            if (peer != null && __instance.IsServer() && Told.Remove(peer.m_uid) && On(Joins))
            {
                DiscordFeed.Post(DiscordFeed.Name(peer.m_playerName) + " left.");
            }
        }
    }
}
