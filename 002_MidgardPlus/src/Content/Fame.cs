using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class Fame
    {
        public static void Award(string personKey, int p1) {  }
        public static void AwardReputation(string personKey, int p1, int p2) {  }
        public static void AwardStanding(string personKey, int attackers, int p2, int p3 = default) {  }
        /// <summary>A person's key: their character's name, the same on every machine; empty when unknown.</summary>
        public static string KeyOf(Player player)
        {
            return player != null ? (player.GetPlayerName() ?? "") : "";
        }

        /// <summary>The key of the person a peer plays (the host's own uid is its local player).</summary>
        public static string KeyOf(long sender)
        {
            if (ZNet.instance == null)
            {
                return "";
            }
            if (sender == ZNet.GetUID())
            {
                return KeyOf(Player.m_localPlayer);
            }
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            return peer != null ? (peer.m_playerName ?? "") : "";
        }

        /// <summary>The key of the person playing a character, by the peer whose character it is.</summary>
        public static string KeyOf(ZDOID who)
        {
            if (who.IsNone() || ZNet.instance == null)
            {
                return "";
            }
            Player local = Player.m_localPlayer;
            ZNetView view = local != null ? local.GetComponent<ZNetView>() : null;
            if (view != null && view.IsValid() && view.GetZDO().m_uid == who)
            {
                return KeyOf(local);
            }
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer.m_characterID == who)
                {
                    return peer.m_playerName ?? "";
                }
            }
            return "";
        }
    }
}
