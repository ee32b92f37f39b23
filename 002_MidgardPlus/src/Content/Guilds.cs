using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class Guilds
    {
        public static bool BlocksHit(Character instance, HitData hit) {  return default; }
        public static bool InGuild(long playerId, long guild) {  return default; }
        public static string MyGuild;
        public static long MyGuildId;
        public static int MyRank;
        public static bool On;
        public static void RegisterRpcs() {  }
        public static void Reset() {  }
        public static void Run(string[] p0) {  }
        public static int ServerRank(long playerId, long guild) {  return default; }
        public static void Tick() {  }
        public static void TickFailed(Exception ex) {  }
        public static string WardHover(PrivateArea instance, string result) {  return default; }
        public static bool WardLetsIn(PrivateArea instance, long playerID) {  return default; }
    }
}
