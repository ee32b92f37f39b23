/*
 * Holds the board last built or received, and helpers around it. JsonString writes text as a JSON
 * string literal, OnlineNames lists player names on a server, and Runner hands out one persistent
 * MonoBehaviour, created on first use, to run coroutines on. Row and BoardData are the unpacked
 * shape that Read fills and the panel shows.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class Leaderboard
    {
        /// <summary>
        /// Null until the first RequestBoard on the server or the first accepted board rpc.
        /// </summary>
        public static MidgardPlus.Content.Leaderboard.BoardData Board;
        /// <summary>Appends a text as a JSON string: quoted, with quotes, backslashes and control characters escaped.</summary>
        public static void JsonString(StringBuilder body, string text)
        {
            body.Append('"');
            // Null text is written as an empty string literal.
            foreach (char c in text ?? "")
            {
                switch (c)
                {
                    case '"': body.Append("\\\""); break;
                    case '\\': body.Append("\\\\"); break;
                    case '\n': body.Append("\\n"); break;
                    case '\r': body.Append("\\r"); break;
                    case '\t': body.Append("\\t"); break;
                    default:
                        if (c < ' ') body.Append("\\u").Append(((int)c).ToString("x4"));
                        else body.Append(c);
                        break;
                }
            }
            body.Append('"');
        }
        /// <summary>The names of the players on this server: its connected players, and the host's own player.</summary>
        public static List<string> OnlineNames()
        {
            List<string> names = new List<string>();
            // Off the server the list is empty.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return names;
            // The host's own player comes first; with no local player only peers are listed, and
            // peers with an empty name are skipped.
            if (Player.m_localPlayer != null) names.Add(Player.m_localPlayer.GetPlayerName());
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (!string.IsNullOrEmpty(peer.m_playerName)) names.Add(peer.m_playerName);
            }
            return names;
        }
        public static long PeerOf(ZDOID who) {  return default; }
        private static RunnerHost _runner;

        /// <summary>An object that lives across sessions, to run the mod's coroutines on.</summary>
        public static MonoBehaviour Runner()
        {
            // Created once; DontDestroyOnLoad keeps it across scene loads, and if Unity destroyed
            // it anyway, == null is true and a new one is made.
            if (_runner == null)
            {
                GameObject go = new GameObject("MidgardPlus runner");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _runner = go.AddComponent<RunnerHost>();
            }
            return _runner;
        }

        /// <summary>
        /// An empty MonoBehaviour that exists only to host coroutines.
        /// </summary>
        private sealed class RunnerHost : MonoBehaviour { }
        internal partial class Row
        {
            public int Bosses;
            public string BossList;
            /// <summary>
            /// Days since the last death, or since the row was first seen; Seconds below is whole
            /// seconds played.
            /// </summary>
            public int Days;
            public int Deaths;
            public int Kills;
            public string Name;
            public int Pvp;
            public long Seconds;
        }
        internal partial class BoardData
        {
            public bool Discord;
            /// <summary>
            /// The lists start empty so Read only has to add to them.
            /// </summary>
            public List<KeyValuePair<string, string>> Firsts = new List<KeyValuePair<string, string>>();
            public bool On;
            public List<Leaderboard.Row> Rows = new List<Leaderboard.Row>();
        }
    }
}
