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
        public static MidgardPlus.Content.Leaderboard.BoardData Board;
        public static void JsonString(StringBuilder body, string p1) {  }
        public static List<string> OnlineNames() { return new List<string>(); }
        public static long PeerOf(ZDOID who) {  return default; }
        public static void RequestBoard() {  }
        public static MonoBehaviour Runner() {  return default; }
        public static void Tick() { }
        internal partial class Row
        {
            public int Bosses;
            public string BossList;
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
            public List<KeyValuePair<string, string>> Firsts = new List<KeyValuePair<string, string>>();
            public bool On;
            public List<Leaderboard.Row> Rows = new List<Leaderboard.Row>();
        }
    }
}
