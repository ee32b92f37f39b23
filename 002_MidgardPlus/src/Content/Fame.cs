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
        public static string KeyOf(ZDOID who) {  return default; }
        public static string KeyOf(long sender) {  return default; }
        public static string KeyOf(Player player) {  return default; }
    }
}
