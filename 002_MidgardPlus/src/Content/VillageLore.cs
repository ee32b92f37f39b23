using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// The history and roles MidgardPlus hands a village.
    ///
    /// A village's name, founders, feud and legend are drawn from where it stands, so the same
    /// site always tells the same story. The first village is simply called a <i>Village</i>, and a
    /// site with a name of its own (<see cref="FactionWar.SeatName(Vector3, out string)"/>) keeps it.
    ///
    /// Everything here is a pure function of the spot or of the villager's id. The caches only
    /// save working it out again.
    /// </summary>
    internal static class VillageLore
    {
        /// <summary>
        /// Role numbers index RoleKeys, so their order has to match the keys listed there.
        /// </summary>
        internal const int Elder = 0, Smith = 1, Farmer = 2, Guard = 3, Child = 4, Traveller = 5;

        /// <summary>
        /// How many texts of each kind the localisation offers; a pick only ever falls in 0 to
        /// count minus one, so a key past the count is never asked for.
        /// </summary>
        internal const int Foundings = 4, Feuds = 4, Causes = 6, Legends = 8, Tales = 7;

        /// <summary>
        /// Every field is fixed once Of builds it and is shared through the cache.
        /// </summary>
        internal sealed class Chronicle
        {
            public string Name, FounderA, FounderB, Rival, LegendWho;

            public int Winters;

            public int Founding, Feud, Cause, Legend, Tale;
        }

        internal static readonly string[] RoleKeys = { "elder", "smith", "farmer", "guard", "child", "traveller" };

        internal static readonly string[] NameStarts =
        {
            "Hrafn", "Ulf", "Bjorn", "Eik", "Ask", "Grim", "Stein", "Sol", "Myr", "Hval", "Frost", "Hlid",
            "Vind", "Djup", "Lyng", "Elg", "Orm", "Hagl", "Birk", "Gull", "Svan", "Thor", "Kald", "Rauf"
        };

        internal static readonly string[] NameEnds =
        {
            "vik", "heim", "stad", "by", "dal", "nes", "fjord", "holt", "vollr", "hof", "tun", "berg"
        };

        internal static readonly string[] Founders =
        {
            "Brynjar", "Hallveig", "Ottar", "Thora", "Steinar", "Gunnhild", "Ketil", "Ragna", "Ulfar", "Asdis",
            "Sigurd", "Halla", "Arnbjorn", "Vigdis", "Thorvald", "Geirny", "Eyvind", "Solveig", "Hrolf", "Jorunn",
            "Bersi", "Alfhild", "Kolbein", "Dagny"
        };

        /// <summary>
        /// Keyed by the rounded x and z, so two centres within half a metre of the same whole spot
        /// share one history.
        /// </summary>
        private static readonly Dictionary<long, Chronicle> Chronicles = new Dictionary<long, Chronicle>();

        /// <summary>
        /// Caps at a little over 1024 entries, then starts over; a role is cheap to work out again.
        /// </summary>
        private static readonly Dictionary<ZDOID, int> RolesSeen = new Dictionary<ZDOID, int>();

        /// <summary>Drops the cached histories so a new world reads a new past.</summary>
        internal static void Reset()
        {
            Chronicles.Clear();
            // A role is read from the id, which a new world's own villagers may share with the other
            // world's, so the cache has to empty with it.
            RolesSeen.Clear();
        }

        /// <summary>The seed of a site, from its rounded position.</summary>
        internal static uint Seed(int x, int z)
        {
            // The sum wraps on purpose; positions far from the origin overflow and still give a
            // seed.
            return unchecked((uint)(x * 73856093 ^ z * 19349663 ^ (int)0x9E3779B9));
        }

        /// <summary>Mixes a seed with a salt into a well spread number.</summary>
        internal static uint Mix(uint seed, uint salt)
        {
            // Each salt moves the seed to a different start, so picks from one site with different
            // salts don't follow each other.
            uint mixed = seed + salt * 0x85EBCA6Bu;
            uint first = (mixed ^ mixed >> 16) * 0x7FEB352Du;
            uint second = (first ^ first >> 15) * 0x846CA68Bu;
            return second ^ second >> 16;
        }

        /// <summary>One of <paramref name="count"/> choices for this seed and salt, or 0 when there are none.</summary>
        internal static int Pick(uint seed, uint salt, int count)
        {
            // A count of zero or less would divide by zero below.
            if (count > 0)
            {
                return (int)(Mix(seed, salt) % (uint)count);
            }
            return 0;
        }

        internal static string MakeName(uint seed, uint salt)
        {
            // The end uses the salt one past the start, so a name claims two salts; callers space
            // their salts with that in mind (1, 11, 21).
            return NameStarts[Pick(seed, salt, NameStarts.Length)] + NameEnds[Pick(seed, salt + 1u, NameEnds.Length)];
        }

        private static long KeyOf(int x, int z)
        {
            // The z is cast to uint first so a negative z doesn't sign-extend over the x bits. For
            // example x = 1, z = -1 gives 0x1_FFFFFFFF.
            return (long)x << 32 ^ (uint)z;
        }

        /// <summary>The history of the village standing at this spot.</summary>
        internal static Chronicle Of(Vector3 centre)
        {
            int x = Mathf.RoundToInt(centre.x);
            int z = Mathf.RoundToInt(centre.z);
            long key = KeyOf(x, z);
            if (Chronicles.TryGetValue(key, out Chronicle known))
            {
                return known;
            }

            uint seed = Seed(x, z);
            int founderA = Pick(seed, 3u, Founders.Length);
            // Adding 1 plus at most Founders.Length - 2 and wrapping never lands back on founderA,
            // so the two founders always differ.
            int founderB = (founderA + 1 + Pick(seed, 4u, Founders.Length - 1)) % Founders.Length;
            string name = MakeName(seed, 1u);
            string rival = MakeName(seed, 11u);
            // Salts 11 and 21 can still land on the same name; only one retry is made, so a rival
            // may rarely share the village's name.
            if (rival == name)
            {
                rival = MakeName(seed, 21u);
            }

            Chronicle chronicle = new Chronicle
            {
                Name = name,
                FounderA = Founders[founderA],
                FounderB = Founders[founderB],
                Winters = 12 + Pick(seed, 5u, 140),
                Founding = Pick(seed, 6u, Foundings),
                Feud = Pick(seed, 7u, Feuds),
                Rival = rival,
                Cause = Pick(seed, 8u, Causes),
                Legend = Pick(seed, 9u, Legends),
                LegendWho = Founders[Pick(seed, 10u, Founders.Length)],
                Tale = Pick(seed, 12u, Tales)
            };

            // Once past 512 histories the whole cache empties rather than dropping single entries;
            // every history can be built again the same way.
            if (Chronicles.Count > 512)
            {
                Chronicles.Clear();
            }
            Chronicles[key] = chronicle;
            return chronicle;
        }

        /// <summary>What the village at this spot is called.</summary>
        internal static string NameOf(Vector3 centre, bool start)
        {
            // A named seat wins over the drawn name, but never for the first village.
            if (!start && FactionWar.SeatName(centre, out string seat))
            {
                return seat;
            }
            if (!start)
            {
                return Of(centre).Name;
            }
            return Loc.T("village_name");
        }

        /// <summary>The founding, the feud and the legend of the village at this spot, as one text.</summary>
        internal static string History(Vector3 centre, bool start)
        {
            // The history is still drawn from the spot even for the first village, only its name
            // differs.
            Chronicle chronicle = Of(centre);
            string name = NameOf(centre, start);
            StringBuilder text = new StringBuilder();
            text.Append(Loc.T("vlore_founding_" + chronicle.Founding.ToString(CultureInfo.InvariantCulture),
                name, chronicle.FounderA, chronicle.FounderB, chronicle.Winters));
            text.Append("\n\n");
            text.Append(Loc.T("vlore_feud_" + chronicle.Feud.ToString(CultureInfo.InvariantCulture),
                name, chronicle.Rival, Loc.T("vlore_cause_" + chronicle.Cause.ToString(CultureInfo.InvariantCulture))));
            text.Append("\n\n");
            text.Append(Loc.T("vlore_legend_" + chronicle.Legend.ToString(CultureInfo.InvariantCulture),
                name, chronicle.LegendWho));
            return text.ToString();
        }

        /// <summary>The role of the villager with this id, cached.</summary>
        internal static int RoleOf(ZDOID id)
        {
            if (RolesSeen.TryGetValue(id, out int role))
            {
                return role;
            }
            // Only the id's ID part picks the role, so the same number under another user gets the
            // same role.
            role = RoleFor(id.ID);
            if (RolesSeen.Count > 1024)
            {
                RolesSeen.Clear();
            }
            RolesSeen[id] = role;
            return role;
        }

        /// <summary>The role a villager's id stands for.</summary>
        internal static int RoleFor(uint id)
        {
            return (int)(Mix(id, 0x51u) % (uint)(RoleKeys.Length));
        }

        internal static string RoleTitle(int role)
        {
            // Clamping keeps an out-of-range role from throwing, giving the first or last title
            // instead.
            return Loc.T("vfolk_role_" + RoleKeys[Mathf.Clamp(role, 0, RoleKeys.Length - 1)]);
        }

        /// <summary>Which of the eight directions leads from one point to the other.</summary>
        internal static string Direction(Vector3 from, Vector3 to)
        {
            Vector3 offset = to - from;
            // Atan2(x, z) measures from +z clockwise towards +x, so 0 is +z and 90 is +x.
            float bearing = Mathf.Atan2(offset.x, offset.z) * Mathf.Rad2Deg;
            if (bearing < 0f)
            {
                bearing += 360f;
            }
            // Rounding to the nearest sector can give 8 for bearings just under 360; % 8 folds
            // that back into sector 0. For example 350° / 45 = 7.8, which rounds to 8 and becomes
            // 0.
            int sector = Mathf.RoundToInt(bearing / 45f) % 8;
            return Loc.T("vfolk_dir_" + sector.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>How far one point is from the other, in one of four bands.</summary>
        internal static string Distance(Vector3 from, Vector3 to)
        {
            float distance = Utils.DistanceXZ(from, to);
            // Bands: under 300 m, under 1000 m, under 2500 m, and beyond.
            int band = distance < 300f ? 0 : distance < 1000f ? 1 : distance < 2500f ? 2 : 3;
            return Loc.T("vfolk_far_" + band.ToString(CultureInfo.InvariantCulture));
        }
    }
}
