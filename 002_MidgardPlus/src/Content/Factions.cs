using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class Factions
    {
        public static void EndGarrison(Vector3 site) {  }
        public static int FactionOf(Character a) {  return default; }
        public static Synced<bool> FameEnabled;
        public static void Garrison(Vector3 site, int p1, int p2, int p3, bool champion, List<ZDOID> foes, object p6) {  }
        public static bool IsCreature(ZDOID p0) {  return default; }
        public static bool IsFriendlyToHearthguard(Player person) {  return default; }
        public static bool IsHearthguard(Character a) {  return default; }
        public static bool On;
        public static void RearmFighter(Humanoid instance) {  }
        public static void Rejoin(Character instance) {  }
        public static void ReportStruck(Player striker, Character instance) {  }
        public static void Reset() {  }
        public static int StillStanding(List<ZDOID> foes) {  return default; }
        public static void Tick() {  }
    }
}
