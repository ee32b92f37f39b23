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
        /// <summary>A village changes hands: the attackers hold it from now, starting again from nought.</summary>
        public static void Taken(VillageLife.Place place, int defenders, int attackers, bool p3)
        {
            if (place == null || !FactionBook.Valid(attackers))
            {
                return;
            }
            VillageLife.SetClan(place, attackers);
        }
        public static void WriteList(ZPackage list, int count, object p2) {  }
        /// <summary>The war's fields of a village for its save line, each after a bar; none while the war is not kept.</summary>
        public static string WriteWar(VillageLife.Place place) { return ""; }
    }
}
