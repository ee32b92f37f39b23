using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// The war between the factions over the villages: the threats and their riders, the capitals, the war day, and
    /// who fought where. A faction's capital is kept by its village's key in VillageLife.Capitals ("c|faction|key" in
    /// the record) and counts while that faction holds it; the war day (VillageLife.WarDay, "w|day") is the day the
    /// first village of the war came under threat, -1 in peace. How a faction chooses its capital is not described,
    /// so no capital is claimed here: the record keeps those it holds.
    /// </summary>
    internal static partial class FactionWar
    {
        /// <summary>Asked every scan; saves when it reports a change. Nothing chooses a capital in this code, so never.</summary>
        public static bool Claim() { return false; }

        /// <summary>
        /// The admin's war verbs. On the nearest village: "threat [faction]" sets a faction threatening it (its riders
        /// then come at most once a day), "resolve" lifts the threat, "give [faction]" hands it to the faction. With no
        /// village: "war" tells the war day and each village under threat, "capitals" each faction's capital. False for
        /// a verb this build does not take.
        /// </summary>
        public static bool Command(long sender, string verb, string offeringRaw, VillageLife.Place place)
        {
            if (place == null && (verb == "war" || verb == "capitals"))
            {
                if (!On)
                {
                    VillageLife.TellPeer(sender, VillageLife.Line, "villages_cmd_war_off", 0);
                }
                else if (verb == "war")
                {
                    War(sender);
                }
                else
                {
                    CapitalsTo(sender);
                }
                return On;
            }
            if (!On || place == null)
            {
                return false;
            }
            if (verb == "threat" || verb == "give")
            {
                int by = FactionBook.Parse(offeringRaw);
                if (!FactionBook.Active(by) || by == VillageLife.ClanOf(place))
                {
                    return false;
                }
                if (verb == "give")
                {
                    Taken(place, VillageLife.ClanOf(place), by, true);
                    return true;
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

        /// <summary>The war day and each village under threat, nearest first in the order kept, as console lines.</summary>
        private static void War(long sender)
        {
            int threatened = 0;
            foreach (VillageLife.Place place in VillageLife.All)
            {
                if (!FactionBook.Valid(place.ThreatBy))
                {
                    continue;
                }
                if (threatened++ == 0)
                {
                    VillageLife.TellPeer(sender, VillageLife.Line, "villages_cmd_war_day", 0, VillageLife.WarDay.ToString(CultureInfo.InvariantCulture));
                }
                VillageLife.TellPeer(sender, VillageLife.Line, "villages_cmd_war_line", 0,
                    Mathf.RoundToInt(place.Centre.x).ToString(CultureInfo.InvariantCulture),
                    Mathf.RoundToInt(place.Centre.z).ToString(CultureInfo.InvariantCulture),
                    "%" + VillageLife.ClanOf(place).ToString(CultureInfo.InvariantCulture),
                    "%" + place.ThreatBy.ToString(CultureInfo.InvariantCulture),
                    place.ThreatDay.ToString(CultureInfo.InvariantCulture));
            }
            if (threatened == 0)
            {
                VillageLife.TellPeer(sender, VillageLife.Line, "villages_cmd_war_peace", 0);
            }
        }

        /// <summary>Each faction's capital as a console line.</summary>
        private static void CapitalsTo(long sender)
        {
            int told = 0;
            foreach (VillageLife.Place place in VillageLife.All)
            {
                if (IsCapital(place))
                {
                    told++;
                    VillageLife.TellPeer(sender, VillageLife.Line, "villages_cmd_capital_line", 0,
                        "%" + VillageLife.ClanOf(place).ToString(CultureInfo.InvariantCulture),
                        Mathf.RoundToInt(place.Centre.x).ToString(CultureInfo.InvariantCulture),
                        Mathf.RoundToInt(place.Centre.z).ToString(CultureInfo.InvariantCulture));
                }
            }
            if (told == 0)
            {
                VillageLife.TellPeer(sender, VillageLife.Line, "villages_cmd_capitals_none", 0);
            }
        }

        /// <summary>
        /// A fight at a village is credited to those who fought in it for a side: each one's points for that side at
        /// the village (its helpers) grow by the fight's weight, whether the side won or not.
        /// </summary>
        public static void Fought(VillageLife.Place place, int side, HashSet<ZDOID> fighters, float weight)
        {
            if (!On || place == null || fighters == null || !FactionBook.Valid(side))
            {
                return;
            }
            foreach (ZDOID who in fighters)
            {
                string key = Fame.KeyOf(who);
                if (string.IsNullOrEmpty(key))
                {
                    continue;
                }
                VillageLife.Helper helper = place.Helpers.Find(h => h.Key == key && h.Side == side);
                if (helper == null)
                {
                    place.Helpers.Add(helper = new VillageLife.Helper { Key = key, Name = key, Side = side });
                }
                helper.Points += weight;
            }
        }

        /// <summary>A village held against a faction that threatened it is no longer under its threat.</summary>
        public static void Held(VillageLife.Place place, int attackers)
        {
            if (place != null && FactionBook.Valid(attackers) && place.ThreatBy == attackers)
            {
                place.ThreatBy = 0;
                place.ThreatDay = -1;
            }
        }

        /// <summary>Whether the village is the capital of the faction holding it.</summary>
        public static bool IsCapital(VillageLife.Place place)
        {
            if (!On || place == null)
            {
                return false;
            }
            int clan = VillageLife.ClanOf(place);
            return FactionBook.Valid(clan) && VillageLife.Capitals[clan] == VillageLife.KeyFor(place);
        }

        /// <summary>"Factions raid each other".</summary>
        internal static Synced<bool> Enabled;

        public static bool On => Enabled is { Value: true };

        /// <summary>The war runs while the factions are in the field.</summary>
        public static bool LiveOn => On && Factions.On;

        /// <summary>
        /// The war's extras after the village list, for the player who asked: for each village the faction threatening
        /// it, whether it is its holder's capital, its defence (the share of a hit its defenders shrug off), the points
        /// the player has fought there and whether the player's sworn side is at war with its holder; then the war day.
        /// The capitals and the war day are kept on a client.
        /// True when a capital was heard.
        /// </summary>
        public static bool ReadList(ZPackage package, List<VillageLife.Known> list)
        {
            if (package.GetPos() >= package.Size())
            {
                return false;
            }
            bool capitals = false;
            foreach (VillageLife.Known known in list)
            {
                known.ThreatBy = package.ReadInt();
                known.Capital = package.ReadBool();
                known.Defence = package.ReadSingle();
                known.Mine = package.ReadSingle();
                known.War = package.ReadBool();
                capitals |= known.Capital;
            }
            int warDay = package.ReadInt();
            if (ZNet.instance != null && !ZNet.instance.IsServer())
            {
                VillageLife.WarDay = warDay;
                for (int i = 0; i < VillageLife.Capitals.Length; i++)
                {
                    VillageLife.Capitals[i] = null;
                }
                foreach (VillageLife.Known known in list)
                {
                    if (known.Capital && FactionBook.Valid(known.Clan))
                    {
                        VillageLife.Capitals[known.Clan] = known.Key ??= VillageLife.KeyFor(new VillageLife.Place { Centre = known.Centre });
                    }
                }
            }
            return capitals;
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

        /// <summary>
        /// The name of its own a faction's seat at this spot keeps in place of the village's drawn name. No seat is
        /// given a name in this code, so every village keeps its drawn one.
        /// </summary>
        public static bool SeatName(Vector3 centre, out string seat)
        {
            seat = null;
            return false;
        }

        /// <summary>Server, every few seconds: the war day follows the threats, set when the first comes and cleared in peace.</summary>
        public static void ServerTick()
        {
            if (!On)
            {
                return;
            }
            bool threatened = false;
            foreach (VillageLife.Place place in VillageLife.All)
            {
                threatened |= FactionBook.Valid(place.ThreatBy);
            }
            if (threatened == VillageLife.WarDay >= 0)
            {
                return;
            }
            VillageLife.WarDay = threatened ? VillageLife.Today() : -1;
            VillageLife.Save();
        }

        /// <summary>
        /// A village changes hands: the attackers hold it from now, starting again from nought. Told, with announce,
        /// as the village falling to the Ashen Host or freed by the Hearthguard, which the sieges leave to the war.
        /// </summary>
        public static void Taken(VillageLife.Place place, int defenders, int attackers, bool announce)
        {
            if (place == null || !FactionBook.Valid(attackers))
            {
                return;
            }
            VillageLife.SetClan(place, attackers);
            if (announce && On && (attackers == 1 || attackers == 2))
            {
                VillageLife.Tell(place.Centre, VillageLife.NewsRange, VillageLife.Centre, attackers == 2 ? "village_fell" : "village_freed", 0, "@v");
            }
        }

        /// <summary>The points a person has fought at a village, for any side.</summary>
        private static float PointsOf(VillageLife.Place place, string personKey)
        {
            float points = 0f;
            foreach (VillageLife.Helper helper in place.Helpers)
            {
                if (helper.Key == personKey)
                {
                    points += helper.Points;
                }
            }
            return points;
        }

        /// <summary>The war's extras for each of the first count villages and the war day, for the person asking, while the war is kept.</summary>
        public static void WriteList(ZPackage list, int count, string personKey)
        {
            if (!On)
            {
                return;
            }
            int sworn = Oaths.RecordOf(personKey);
            int i = 0;
            foreach (VillageLife.Place place in VillageLife.All)
            {
                if (i++ >= count)
                {
                    break;
                }
                int clan = VillageLife.ClanOf(place);
                list.Write(place.ThreatBy);
                list.Write(IsCapital(place));
                list.Write(VillageTiers.Defence(place));
                list.Write(PointsOf(place, personKey));
                list.Write(FactionBook.Valid(sworn) && FactionBook.AtWar(sworn, clan));
            }
            list.Write(VillageLife.WarDay);
        }

        /// <summary>The war's fields of a village for its save line, each after a bar; none while the war is not kept.</summary>
        public static string WriteWar(VillageLife.Place place)
        {
            return On ? "|" + place.ThreatBy + "|" + place.ThreatDay : "";
        }
    }
}
