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
        /// <summary>
        /// The admin's war verbs on the nearest village: "threat [faction]" sets a faction threatening it (its riders
        /// then come at most once a day), "resolve" lifts the threat. False for a verb this build does not take.
        /// </summary>
        public static bool Command(long sender, string verb, string offeringRaw, VillageLife.Place place)
        {
            if (!On || place == null)
            {
                return false;
            }
            if (verb == "threat")
            {
                int by = FactionBook.Parse(offeringRaw);
                if (!FactionBook.Active(by) || by == VillageLife.ClanOf(place))
                {
                    return false;
                }
                place.ThreatBy = by;
                place.ThreatDay = VillageLife.Today();
            }
            else if (verb == "resolve")
            {
                place.ThreatBy = 0;
                place.ThreatDay = -1;
            }
            else
            {
                return false;
            }
            VillageLife.Save();
            return true;
        }
        public static void Fought(VillageLife.Place place, int attackers, HashSet<ZDOID> fighters, float p3) {  }
        /// <summary>A village held against a faction that threatened it is no longer under its threat.</summary>
        public static void Held(VillageLife.Place place, int attackers)
        {
            if (place != null && FactionBook.Valid(attackers) && place.ThreatBy == attackers)
            {
                place.ThreatBy = 0;
                place.ThreatDay = -1;
            }
        }
        public static bool IsCapital(VillageLife.Place place) {  return default; }
        /// <summary>"Factions raid each other".</summary>
        internal static Synced<bool> Enabled;

        public static bool On => Enabled is { Value: true };

        /// <summary>The war runs while the factions are in the field.</summary>
        public static bool LiveOn => On && Factions.On;
        /// <summary>The war's extras after the village list: the faction threatening each; capitals are never sent.</summary>
        public static bool ReadList(ZPackage package, List<VillageLife.Known> list)
        {
            if (package.GetPos() >= package.Size())
            {
                return false;
            }
            foreach (VillageLife.Known known in list)
            {
                known.ThreatBy = package.ReadInt();
            }
            return false;
        }

        /// <summary>The threat of a village from its save line, after its ten own fields.</summary>
        public static void ReadWar(VillageLife.Place place, string[] parts)
        {
            if (parts.Length >= 12)
            {
                int.TryParse(parts[10], out place.ThreatBy);
                int.TryParse(parts[11], out place.ThreatDay);
            }
        }
        /// <summary>The treaties' RPCs come with the war's.</summary>
        public static void RegisterRpcs(ZRoutedRpc rpc) => Diplomacy.RegisterRpcs(rpc);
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
        /// <summary>The faction threatening each of the first count villages, while the war is kept.</summary>
        public static void WriteList(ZPackage list, int count, string personKey)
        {
            if (!On)
            {
                return;
            }
            int i = 0;
            foreach (VillageLife.Place place in VillageLife.All)
            {
                if (i++ >= count)
                {
                    break;
                }
                list.Write(place.ThreatBy);
            }
        }

        /// <summary>The war's fields of a village for its save line, each after a bar; none while the war is not kept.</summary>
        public static string WriteWar(VillageLife.Place place)
        {
            return On ? "|" + place.ThreatBy + "|" + place.ThreatDay : "";
        }
    }
}
