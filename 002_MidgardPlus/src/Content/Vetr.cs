using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    public static partial class Vetr
    {
        public static List<> All;
        public static bool Complete(HashSet<string> seen) {  return default; }
        public static bool On;
        public static void Register() {  }
        public static bool SeasonOn;
        public static HashSet<string> Seen(Player localPlayer) {  return default; }
    }
}
