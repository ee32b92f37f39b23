using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class AdminTools
    {
        public static bool CheatsForRemoteAdmin() {  return default; }
        public static void Execute(string text, object panel) {  }
        public static bool FromTerminal(Terminal instance, string text) {  return true; }
        public static bool MapClicked(Minimap instance) {  return default; }
        public static void MapFogTouched() {  }
        public static bool MapModifierHeld() {  return default; }
        public static List<string> RecentlySpawned = new List<string>();
        public static void Record(string p0, string message = default) {  }
        public static void RegisterConsole() {  }
        public static void RunInTerminal(string text) {  }
        public enum Source { Panel, Console }
        public static int Spawn(GameObject prefab, int amount, int level, bool tamed = default, int p4 = default, int p5 = default) {  return default; }
    }
}
