using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class FactionWar
    {
        public static bool Claim() {  return default; }
        public static bool Command(long sender, string verb, string offeringRaw, VillageLife.Place p3) {  return default; }
        public static void Fought(VillageLife.Place place, int attackers, HashSet<ZDOID> fighters, float p3) {  }
        public static void Held(VillageLife.Place place, int attackers) {  }
        public static bool IsCapital(VillageLife.Place place) {  return default; }
        public static bool LiveOn;
        public static bool On;
        public static bool ReadList(ZPackage package, List<VillageLife.Known> list) {  return default; }
        public static void ReadWar(VillageLife.Place place, string[] parts) {  }
        public static void RegisterRpcs(ZRoutedRpc rpc) {  }
        public static bool SeatName(Vector3 centre, out string seat) { seat = default; return default; }
        public static void ServerTick() {  }
        public static void Taken(VillageLife.Place place, int defenders, int attackers, bool p3) {  }
        public static void WriteList(ZPackage list, int count, object p2) {  }
        public static object WriteWar(VillageLife.Place place) {  return default; }
    }
}
