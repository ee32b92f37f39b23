using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class Parties
    {
        public static string ExcludedKey;
        public static bool Identify(long sender, out long playerId, out object p2, out object p3) { playerId = default; p2 = default; p3 = default; return default; }
        public static object KeyText() {  return default; }
        public static void Run(string[] p0) {  }
        public static bool WardToggleShown;
        public static long WhoSent(long sender) {  return default; }
    }
}
