using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    public static partial class Leaderboard
    {
        public static object Board;
        public static void JsonString(StringBuilder body, string p1) {  }
        public static List<string> OnlineNames() {  return default; }
        public static long PeerOf(ZDOID who) {  return default; }
        public static void RequestBoard() {  }
        public static object Runner() {  return default; }
        public static void Tick() { }
    }
}
