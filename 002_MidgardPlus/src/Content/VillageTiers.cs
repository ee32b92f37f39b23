using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// Villages come in four sizes: hamlet, village, town and stronghold. Which one a village is, is not picked and
    /// is not remembered. It follows from where the village lands: how far out from spawn it is and what the land
    /// around it is like.
    /// </summary>
    public static class VillageTiers
    {
        internal const string HamletName = "MP_VillageHamlet";
        internal const string TownName = "MP_VillageTown";
        internal const string StrongholdName = "MP_VillageStronghold";

        internal static Synced<bool> Enabled;

        private static readonly Dictionary<string, float> Dangers = new Dictionary<string, float>(System.StringComparer.Ordinal);

        private static WorldGenerator _dangerFor;
        private static Heightmap.Biome _villageBiome = Heightmap.Biome.Meadows;
        private static bool _villageBiomeKnown;
        private static int _synced = -1;

        internal static bool On { get { return Enabled != null && Enabled.Value && Village.On; } }

        internal static void Reset()
        {
            Dangers.Clear();
            _dangerFor = null;
            _synced = -1;
        }

        #region The wilderness

        internal const float DockReach = 36f;

        public static float DangerOf(Vector3 position)
        {
            // With no world generator the biome is taken as 0 and the value is not remembered.
            if (!(WorldGenerator.instance is WorldGenerator generator)) return VillageTierMath.Danger(0, Utils.LengthXZ(position), WorldShape.Layout);

            // A different world answers differently, so what was remembered for the last one is dropped.
            if (!ReferenceEquals(generator, _dangerFor)) { _dangerFor = generator; Dangers.Clear(); }
            var key = VillageSite.KeyOf(position);
            if (Dangers.TryGetValue(key, out var known)) return known;

            // Keyed by where a place is; cleared once it grows large so it never holds more than a few thousand.
            if (Dangers.Count > 4096) Dangers.Clear();
            var value = VillageTierMath.Danger((int) generator.GetBiome(position), Utils.LengthXZ(position), WorldShape.Layout);
            Dangers[key] = value;
            return value;
        }

        public static VillageTier TierOf(Vector3 position) { return VillageTierMath.TierOf(DangerOf(position)); }

        #endregion

        #region The prefabs and what they can live in

        internal static string NameOf(VillageTier tier)
        {
            switch (tier)
            {
                case VillageTier.Hamlet: return HamletName;
                case VillageTier.Town: return TownName;
                case VillageTier.Stronghold: return StrongholdName;
                default: return "MP_Village";
            }
        }

        internal static bool IsTierLocation(string location) { return location == HamletName || location == TownName || location == StrongholdName; }

        internal static int TierOfLocation(string location)
        {
            switch (location)
            {
                case HamletName: return (int) VillageTier.Hamlet;
                case TownName: return (int) VillageTier.Town;
                case StrongholdName: return (int) VillageTier.Stronghold;
                case "MP_Village":
                case "MP_VillageStart": return (int) VillageTier.Village;
                default: return -1;
            }
        }

        // A place without a tier of its own is treated as a plain village.
        internal static VillageTier TierOf(VillageLife.Place place)
        {
            if (place == null) return VillageTier.Village;
            // A negative tier stands for no tier of its own.
            if (place.Tier < 0) return VillageTier.Village;
            return (VillageTier) place.Tier;
        }

        internal static float RadiusOf(string location) { var i = TierOfLocation(location); return i >= 0 ? VillageTierMath.Radii[i] : 26f; }
        internal static float SpreadOf(string location) { var i = TierOfLocation(location); return i >= 0 ? VillageTierMath.Spreads[i] : 8f; }

        internal static float WallRadius(VillageLife.Place place) { return VillageTierMath.WallRadii[VillageTierMath.Index(TierOf(place))]; }

        /// <summary>
        /// Only a place carrying a tier of its own can have walls; a place with a negative tier
        /// never does.
        /// </summary>
        internal static bool OwnWalls(VillageLife.Place place) { return place != null && place.Tier >= 0 && VillageTierMath.StoneRing((VillageTier) place.Tier); }

        // How far out the leftovers of a village reach, answered per site from its own size.
        internal static float Reach(VillageLife.Place place)
        {
            var bigger = VillageTierMath.Radii[VillageTierMath.Index(TierOf(place))];
            // At least 32 m; with tiers on the reach runs 40 m past the tier's radius, otherwise 2
            // m past it.
            return Mathf.Max(32f, bigger + (On ? 40f : 2f));
        }

        // Whether a tiered location fits the danger of the spot it is being placed at. The start site always does.
        internal static bool Matches(string location, Vector3 centre)
        {
            if (!On || location == "MP_VillageStart") return true;
            var tier = TierOfLocation(location);
            // A location that is not tiered always matches, so a plain village may be placed
            // anywhere.
            return tier < 0 || TierOf(centre) == (VillageTier) tier;
        }

        internal static void Remember(Heightmap.Biome villageBiome)
        {
            _villageBiome = villageBiome;
            _villageBiomeKnown = true;
        }

        internal static Heightmap.Biome BiomeOf(VillageTier tier) { return (Heightmap.Biome) VillageTierMath.Biomes(tier); }

        internal static int Want(VillageTier tier)
        {
            var value = Mathf.Clamp(Village.Rarity?.Value ?? 0, 0, 200);
            return VillageTierMath.Quantity(tier, value);
        }

        // How many of each tiered location there should be, and which biome the plain village is placed in.
        internal static void Sync()
        {
            var scenario = ZoneSystem.instance;
            if (scenario == null) return;

            // Remembered, so nothing is written again until the setting or the rarity changes.
            var on = On ? 1 : 0;
            var rarity = Village.Rarity?.Value ?? 0;
            // On and rarity are packed into one number; rarity is clamped to 0..200 when used, but
            // if it ever reached 100000 two states could share a value and a change would be
            // skipped.
            var state = on * 100000 + rarity;
            // Starts at -1 and goes back to -1 on Reset, so the first Sync after a reset always
            // writes.
            if (state == _synced) return;
            _synced = state;

            var changed = 0;
            foreach (var location in scenario.m_locations)
            {
                if (location == null) continue;
                var prefab = location.m_prefabName ?? "";

                if (IsTierLocation(prefab))
                {
                    // With tiers off every tiered location gets a quantity of zero, so none are
                    // placed in new land.
                    var count = on == 1 ? Want((VillageTier) TierOfLocation(prefab)) : 0;
                    if (location.m_quantity != count) { location.m_quantity = count; changed++; }
                }
                else if (prefab == "MP_Village" && _villageBiomeKnown)
                {
                    // Back to the biome it had before tiers were turned on, or to the one its tier is allowed.
                    var biome = on == 1 ? BiomeOf(VillageTier.Village) : _villageBiome;
                    if (location.m_biome != biome) { location.m_biome = biome; changed++; }
                }
            }

            if (changed > 0)
            {
                Plugin.Log.LogInfo("Village tiers " + (on == 1 ? "on" : "off") + ": " + (on == 1
                    ? "new land gets hamlets, villages, towns and strongholds by danger (" + Want(VillageTier.Hamlet) + ", " + Want(VillageTier.Village) + ", " + Want(VillageTier.Town) + " and " + Want(VillageTier.Stronghold) + " to place)."
                    : "only the villages of before are placed in new land."));
            }
        }

        #endregion

        #region What a tier changes

        internal static int Count(VillageLife.Place place, int count) { return !On || place == null ? count : VillageTierMath.Count(TierOf(place), DangerOf(place.Centre), count); }

        internal static int Strength(VillageLife.Place place, int tier)
        {
            if (!On || place == null) return tier;
            // 5 is passed on as the upper limit of the level.
            return VillageTierMath.Strength(TierOf(place), tier, 5);
        }

        internal static float Defence(VillageLife.Place place)
        {
            return On && place != null ? VillageTierMath.Defence(TierOf(place), DangerOf(place.Centre)) : 0f;
        }

        internal static bool Walled(VillageLife.Place place) { return On && OwnWalls(place); }

        internal static int SeatRank(VillageLife.Place place) { return place == null || !On ? 0 : VillageTierMath.SeatRank(TierOf(place)); }

        internal static int Loot(VillageLife.Place place, int count) { return place == null || !On ? count : VillageTierMath.Loot(TierOf(place), count); }
        /// <summary>
        /// 6 is passed on as the upper limit of the loot tier.
        /// </summary>
        internal static int LootTier(VillageLife.Place place, int tier) { return place == null || !On ? tier : VillageTierMath.LootTier(TierOf(place), tier, 6); }
        internal static int Coins(VillageLife.Place place, int share) { return place == null || !On ? share : VillageTierMath.Coins(TierOf(place), share); }

        internal static float RaidDistance(VillageLife.Place place, float now)
        {
            return place == null || !On ? now : VillageTierMath.RaidDistance(TierOf(place), now);
        }

        internal static string[] FoesOf(Vector3 at)
        {
            // With no world generator every spot counts as Meadows.
            switch (WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(at) : Heightmap.Biome.Meadows)
            {
                case Heightmap.Biome.BlackForest: return BlackForest;
                case Heightmap.Biome.Swamp:
                // Ocean shares the Swamp list.
                case Heightmap.Biome.Ocean: return Swamp;
                case Heightmap.Biome.Mountain: return Mountain;
                case Heightmap.Biome.Plains: return Plains;
                case Heightmap.Biome.Mistlands: return Mistlands;
                case Heightmap.Biome.AshLands:
                case Heightmap.Biome.DeepNorth: return Ashlands;
                default: return Meadows;
            }
        }

        /// <summary>
        /// The champion is always the last entry, the one Foe never draws for an ordinary fighter.
        /// </summary>
        internal static string ChampionOf(Vector3 at) { var list = FoesOf(at); return list[list.Length - 1]; }

        // Drawn fresh on every spawn from the list the village's biome stocks; the champion is the last of the list.
        public static string Foe(Vector3 centre, bool champion)
        {
            if (!On || ZNetScene.instance == null) return null;
            var place = VillageLife.Near(centre, 48f);
            if (place == null) return null;
            var list = FoesOf(place.Centre);

            var name = champion ? list[list.Length - 1]
                : list[Random.Range(0, Mathf.Max(1, list.Length - 1))];
            if (ZNetScene.instance.GetPrefab(name) != null) return name;

            // Each missing name is only warned about once, because Missing keeps it.
            if (Missing.Add(name)) Plugin.Log.LogWarning("Village tiers have no creature called '" + name + "', so the old foes come instead.");
            return null;
        }

        // Stars for a garrison fighter, from how dangerous the land around its village is. Never lowers a level.
        public static void Raise(GameObject fighter, Vector3 centre, bool champion, bool garrison)
        {
            if (!garrison || !On || fighter == null) return;
            var place = VillageLife.Near(centre, 48f);
            var character = fighter.GetComponent<Character>();
            if (place == null || character == null) return;
            var stars = VillageTierMath.Stars(DangerOf(place.Centre), Random.value, champion);
            // A fighter already at or above the rolled stars is left as it is.
            if (stars <= character.GetLevel()) return;
            // SetLevel can fail on a fighter that is not ready; the fighter then keeps its level.
            try { character.SetLevel(stars); }
            catch (System.Exception error) { Plugin.Log.LogWarning("A village foe could not be given its stars, so it fights at the level it was born with: " + error.Message); }
        }

        #endregion

        #region The gate

        // Opens or shuts the gates and doors standing on the wall ring of a walled village.
        internal static void Gate(VillageLife.Place place, bool open)
        {
            if (!OwnWalls(place) || ZDOMan.instance == null) return;
            var fence = "wood_gate".GetStableHashCode();
            var stone = "wood_door".GetStableHashCode();
            var wall = WallRadius(place);
            var objects = new List<ZDO>();
            // Only the sector holding the centre and the ones right around it are searched, so a
            // ring that reaches beyond them keeps those gates as they were.
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(place.Centre), new SimulationDistance(1, 0, false), objects, null);
            foreach (var zdo in objects)
            {
                if (zdo == null) continue;
                var prefab = zdo.GetPrefab();
                if (prefab != fence && prefab != stone) continue;
                var steps = Utils.DistanceXZ(zdo.GetPosition(), place.Centre);
                // Only pieces within three metres either side of the wall ring count, so doors and
                // gates standing inside the village are left as they are.
                if (steps < wall - 3f || steps > wall + 3f) continue;
                // Ownership is taken before the state is written so that this session's change is
                // the one the other peers receive.
                zdo.SetOwner(ZDOMan.GetSessionID());
                zdo.Set(ZDOVars.s_state, open ? 1 : 0);
                Plugin.Log.LogInfo("The stronghold gate at " + Mathf.RoundToInt(place.Centre.x) + ", " + Mathf.RoundToInt(place.Centre.z) + " is " + (open ? "open again." : "shut for the assault."));
            }
        }

        #endregion

        #region What a tier builds in its own middle

        // A plain village gets a watchtower, and any village near water a dock. The start site gets neither.
        internal static int Dress(VillageLife.Place place, Vector3 origin, float yaw, int mark)
        {
            // Returns how many pieces were placed, and zero when the village is not dressed.
            if (!On || place == null || place.Start) return 0;
            var placed = 0;
            try
            {
                // Only a plain village gets the lookout; every other tier may still get a dock.
                if (place.Tier == (int) VillageTier.Village) placed += Lookout(place, origin, yaw, mark);
                placed += Dock(place, origin, mark);
            }
            catch (System.Exception error)
            {
                Plugin.Log.LogWarning("The village at " + Mathf.RoundToInt(place.Centre.x) + ", " + Mathf.RoundToInt(place.Centre.z) + " could not get its watchtower or dock this time: " + error.Message);
            }
            return placed;
        }

        private static GameObject Prefab(string name)
        {
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            // Each missing piece is only warned about once.
            if (prefab == null && Missing.Add(name)) Plugin.Log.LogWarning("Village tiers have no piece called '" + name + "', so that part is left out.");
            return prefab;
        }

        // Planted by its snap points: an upright piece by its edge, anything else by the middle of its grips, and
        // marked as part of the village's dressing.
        private static bool Put(string name, Vector3 at, float yaw, bool upright, int mark)
        {
            var prefab = Prefab(name);
            if (prefab == null) return false;
            var grips = Village.Snaps(prefab);
            Quaternion turn;
            Vector3 about;
            if (upright)
            {
                // An upright piece is turned by the bearing of its grips and planted by one edge,
                // so a wall or pole stands flush with the spot.
                turn = Quaternion.Euler(0f, yaw - Village.Bearing(grips), 0f);
                about = grips.Count > 0 ? Village.Edge(grips, true) : Vector3.zero;
            }
            else
            {
                turn = Quaternion.Euler(0f, yaw, 0f);
                about = Vector3.zero;
                foreach (var point in grips) about = about + point;
                about = grips.Count > 0 ? about / grips.Count : Vector3.zero;
            }
            // The mark is written on each piece so the dressing of a village can be found again
            // later.
            return VillageLife.PlacePiece(name, at - turn * about, turn, zdo => zdo.Set("MP_VillageDress", mark));
        }

        // The height of a plain timber pole: its grips run the length of the piece, so the gap between the highest
        // and the lowest is its height.
        private static float Tall(string name)
        {
            var grips = Village.Snaps(Prefab(name));
            if (grips.Count == 0) return 2f;
            float low = grips[0].y, high = grips[0].y;
            foreach (var point in grips) { low = Mathf.Min(low, point.y); high = Mathf.Max(high, point.y); }
            // Grips spanning less than half a metre cannot give a pole's height, so the 2 m
            // default is used, as it is when there are none.
            return high - low < 0.5f ? 2f : high - low;
        }

        // A watchtower to one side at the back of a village: four posts in a square two metres on each side, a
        // platform at their top, half walls around it and a torch at its middle.
        private static int Lookout(VillageLife.Place place, Vector3 origin, float yaw, int mark)
        {
            // Seeded from the village, so the same site always puts its tower on the same side.
            var aside = VillageLore.Pick(VillageLooks.SeedOf(place), 46, 2) == 0 ? 11.5f : -11.5f;
            var turn = Quaternion.Euler(0f, yaw, 0f);
            var at = origin + turn * new Vector3(aside, 0f, -11.5f);

            var post = Tall("wood_pole2");
            // Enough pole lengths are stacked to reach at least four metres; the small 0.01 keeps
            // a pole of exactly 2 m at two pieces instead of three from rounding. A pole 2 m tall
            // gives 2 pieces and a platform at 4 m.
            var count = Mathf.Max(1, Mathf.CeilToInt(4f / post - 0.01f));
            var height = post * count;
            var placed = 0;

            // Four corners at plus and minus one metre, giving the square two metres on a side.
            for (var x = -1; x <= 1; x += 2)
            for (var z = -1; z <= 1; z += 2)
            for (var step = 0; step < count; step++)
            {
                if (Put("wood_pole2", at + turn * new Vector3(x, step * post, z), yaw, true, mark)) placed++;
            }

            // Floor and torch are lifted straight up; there is no sideways offset to turn.
            if (Put("wood_floor", at + new Vector3(0f, height, 0f), yaw, false, mark)) placed++;
            if (Put("wood_wall_half", at + turn * new Vector3(0f, height, 1f), yaw, true, mark)) placed++;
            if (Put("wood_wall_half", at + turn * new Vector3(0f, height, -1f), yaw, true, mark)) placed++;
            // The side walls are turned a quarter turn so they run across the front and back ones.
            if (Put("wood_wall_half", at + turn * new Vector3(1f, height, 0f), yaw + 90f, true, mark)) placed++;
            if (Put("wood_wall_half", at + turn * new Vector3(-1f, height, 0f), yaw + 90f, true, mark)) placed++;
            if (Put("piece_groundtorch_wood", at + new Vector3(0f, height, 0f), yaw, false, mark)) placed++;
            return placed;
        }

        // A dock out into the water for a village standing near the shore: posts, planks and a torch on the end,
        // the same pieces the lookout is dressed with and placed the same way.
        private static int Dock(VillageLife.Place place, Vector3 origin, int mark)
        {
            if (!(WorldGenerator.instance is WorldGenerator generator)) return 0;
            var line = VillageSite.Water;

            var way = -1f;
            var away = float.MaxValue;
            var start = VillageTierMath.Radii[VillageTierMath.Index(TierOf(place))];

            // Looked for around the whole circle; the way that reaches water closest to the village wins.
            for (var degrees = 0f; degrees < 360f; degrees += 22.5f)
            {
                var bearing = Quaternion.Euler(0f, degrees, 0f) * Vector3.forward;

                // Stepping stops twelve metres short of the reach, so that the planks laid from
                // the shore still have room to fit inside the reach.
                for (var u = start; u <= start + DockReach - 12f; u += 2f)
                {
                    var there = origin + bearing * u;
                    // Water has to lie a metre under the water line, so that a shallow edge does
                    // not count as open water.
                    if (generator.GetHeight(there.x, there.z) < line - 1f)
                    {
                        // Only the first wet step on each bearing is kept, so a bearing ends at
                        // the nearest shore and the bearing closest overall wins; a tie keeps the
                        // earlier bearing.
                        if (u < away) { away = u; way = degrees; }
                        break;
                    }
                }
            }
            // No bearing found water within the reach, so this village gets no dock.
            if (way < 0f) return 0;
            var forward = Quaternion.Euler(0f, way, 0f) * Vector3.forward;

            // Where the ground drops below the planks' height, so the dock starts at the shore.
            var floor = line + 1.2f;
            var along = start;
            for (; along < away; along += 1f)
            {
                var there = origin + forward * along;
                if (generator.GetHeight(there.x, there.z) < floor) break;
            }
            // Stepped back one metre to the last dry spot, but never inside the village radius.
            along = Mathf.Max(start, along - 1f);

            // Up to six planks out over the water, on legs that reach the bottom, then two posts and a torch at the end.
            var high = Tall("wood_pole2");
            var posts = 0;
            var boards = 0;
            var last = Vector3.zero;
            for (var board = 0; board < 6; board++)
            {
                var at = origin + forward * (along + 2f * board + 1f);
                var bed = generator.GetHeight(at.x, at.z);
                var drop = floor - bed;
                // The dock stops at water deeper than eight metres, so its legs are never stacked
                // taller than that.
                if (drop > 8f) break;
                at.y = floor;

                if (drop > 0.3f)
                {
                    // Legs are stacked from the bottom upward so that the top of the highest one
                    // is at the plank height; a drop of 3 m on 2 m poles gives two poles.
                    var stand = Mathf.CeilToInt(drop / high);
                    for (var step = 0; step < stand; step++)
                    {
                        if (Put("wood_pole2", new Vector3(at.x, floor - (stand - step) * high, at.z), way, true, mark)) posts++;
                    }
                }

                if (Put("wood_floor", at, way, false, mark)) posts++;
                last = at;
                boards++;
            }
            // With fewer than two planks the end posts and torch are left off, and only what was
            // put down is counted.
            if (boards < 2) return posts;
            var cross = Quaternion.Euler(0f, way + 90f, 0f) * Vector3.forward;
            if (Put("wood_pole2", last + cross * 1.1f, way, true, mark)) posts++;
            if (Put("wood_pole2", last - cross * 1.1f, way, true, mark)) posts++;
            // The torch stands one plank back from the end and to one side, away from the post on
            // that side.
            if (Put("piece_groundtorch_wood", last - forward * 2f + cross * 0.8f, way, false, mark)) posts++;

            Plugin.Log.LogInfo("The village at " + Mathf.RoundToInt(place.Centre.x) + ", " + Mathf.RoundToInt(place.Centre.z) + " has water " + Mathf.RoundToInt(away) + " m out, so it got a dock of " + boards + " planks.");
            return posts;
        }

        internal static string Describe(VillageTier tier) { return "#village_tier_" + ((int) tier).ToString(CultureInfo.InvariantCulture); }

        internal static string Number(float value) { return value.ToString("0.0", CultureInfo.InvariantCulture); }
        #endregion

        #region The foes

        private static readonly HashSet<string> Missing = new HashSet<string>(System.StringComparer.Ordinal);
        internal static readonly string[] Meadows = { "Greyling", "Greyling", "Skeleton", "Greydwarf" };
        internal static readonly string[] BlackForest = { "Greydwarf", "Greydwarf", "Greydwarf_Shaman", "Skeleton", "Greydwarf_Elite" };
        internal static readonly string[] Swamp = { "Draugr", "Draugr", "Draugr_Ranged", "Blob", "Draugr_Elite" };
        internal static readonly string[] Mountain = { "Wolf", "Wolf", "Ulv", "Draugr", "Fenring" };
        internal static readonly string[] Plains = { "Goblin", "Goblin", "GoblinArcher", "GoblinShaman", "GoblinBrute" };
        internal static readonly string[] Mistlands = { "Seeker", "Seeker", "SeekerSoldier", "SeekerBrute" };
        internal static readonly string[] Ashlands = { "Charred_Melee", "Charred_Archer", "Charred_Mage", "Charred_Melee" };
        #endregion
    }
}
