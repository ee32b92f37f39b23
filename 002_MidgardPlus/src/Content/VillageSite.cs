using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// Keeps the world's villages on dry, fairly level ground.
    ///
    /// While the game places villages, a spot that is wet, too low or too steep is turned down
    /// (<see cref="VillageSitePatches"/>). On the server, villages that wait unbuilt on such ground are
    /// taken off the map, and a village already standing below the sea is left as a drowned ruin.
    /// </summary>
    internal static class VillageSite
    {
        /// <summary>Sea level used when there is no zone system to ask.</summary>
        internal const float WaterLevel = 30f;

        /// <summary>How far a village's centre must stand above the water.</summary>
        internal const float MinRise = 7f;

        /// <summary>How far every point of a village's ring must stand above the water.</summary>
        internal const float RingMargin = 2f;

        /// <summary>The most the ground may fall between the highest and lowest point of one village.</summary>
        internal const float MaxSpread = 8f;

        /// <summary>A placed village whose centre stands less than this above the water counts as drowned.</summary>
        internal const float SunkMargin = 0.5f;

        /// <summary>How often the server looks over the villages.</summary>
        private const float CheckEvery = 10f;

        /// <summary>How near the village centre a villager or trader must be to count as part of it.</summary>
        private const float ClearReach = 40f;

        /// <summary>
        /// Keys are "x,z" in whole metres from KeyOf, and the values belong to the heightmap in
        /// _sunkFor.
        /// </summary>
        private static readonly Dictionary<string, bool> SunkKnown = new Dictionary<string, bool>(StringComparer.Ordinal);

        /// <summary>
        /// Reused by Drown so the sector scan doesn't allocate each time; it is emptied before and
        /// after use.
        /// </summary>
        private static readonly List<ZDO> Sector = new List<ZDO>();

        /// <summary>
        /// Scratch space for ring heights that grows by doubling and is never shrunk; Judge is not
        /// safe to run on two threads at once.
        /// </summary>
        private static float[] _heights = new float[64];

        /// <summary>The heightmap the drowned cache was read from.</summary>
        private static WorldGenerator _sunkFor;

        /// <summary>The world the checked villages belong to.</summary>
        private static World _worldFor;

        /// <summary>Which placed villages were already judged.</summary>
        private static readonly HashSet<string> Checked = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Prune runs once per world; it is cleared when ZNet.World changes.
        /// </summary>
        private static bool _pruned;

        private static float _next;

        private static string _placing;

        /// <summary>
        /// Tallies for the kind in _counting, set back to zero by Count when another kind starts.
        /// </summary>
        private static int _turnedDown, _wet, _steep, _tier;

        /// <summary>
        /// Kept apart from _placing so the tallies carry on across the time slices of one kind and
        /// start over only when the kind changes.
        /// </summary>
        private static string _counting;

        /// <summary>The village kind being placed, so the verdicts can use its own settings.</summary>
        private static ZoneSystem.ZoneLocation _location;

        /// <summary>The world's sea level.</summary>
        internal static float Water => ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : WaterLevel;

        /// <summary>Whether this name is a village MidgardPlus places.</summary>
        internal static bool IsVillage(string location)
        {
            return location == "MP_Village" || location == "MP_VillageStart" || VillageTiers.IsTierLocation(location);
        }

        internal static void Reset()
        {
            SunkKnown.Clear();
            Checked.Clear();
            Sector.Clear();
            _sunkFor = null;
            _worldFor = null;
            _pruned = false;
            _next = 0f;
            _placing = null;
            _location = null;
            // Passing null clears the counts and the kind being counted together.
            Count(null);
            WorldShape.Forget();
        }

        internal static int Judge(Vector3 centre, float radius)
        {
            return Judge(centre, radius, MaxSpread);
        }

        /// <summary>Samples the ground at the centre and on three rings round it, and judges it.</summary>
        internal static int Judge(Vector3 centre, float radius, float spread)
        {
            WorldGenerator world = WorldGenerator.instance;
            if (world == null) return VillageSiteMath.Fine;
            float here = world.GetHeight(centre.x, centre.z);
            // Rings at half, about three quarters and the full radius; with a radius of 26 that is
            // 13, about 19 and 26 m, sampled at 8, 9 and 12 points, 29 heights in all.
            float[] sizes = new[] { radius * 0.5f, radius * 0.73f, radius };
            int n = 0;
            for (int i = 0; i < sizes.Length; i++)
            {
                int points = VillageSiteMath.RingPoints(sizes[i]);
                for (int k = 0; k < points; k++)
                {
                    VillageSiteMath.RingPoint(sizes[i], k, points, i, out float dx, out float dz);
                    // The scratch array doubles whenever the next height would not fit.
                    if (n >= _heights.Length) Array.Resize(ref _heights, _heights.Length * 2);
                    _heights[n++] = world.GetHeight(centre.x + dx, centre.z + dz);
                }
            }

            return VillageSiteMath.Judge(here, _heights, n, Water, MinRise, RingMargin, spread);
        }

        /// <summary>
        /// Uses the default 26 m radius and MaxSpread, whatever the kind.
        /// </summary>
        internal static bool Fits(Vector3 centre) { return Judge(centre, 26f) == VillageSiteMath.Fine; }

        /// <summary>Whether a village of this kind fits here, judged with its own radius and fall.</summary>
        internal static bool Fits(string location, Vector3 centre)
        {
            // Anything that is not a village always fits.
            return !IsVillage(location)
                || Judge(centre, VillageTiers.RadiusOf(location), VillageTiers.SpreadOf(location)) == VillageSiteMath.Fine;
        }

        /// <summary>Why a village of this kind is turned down here, or null when it fits.</summary>
        internal static string Verdict(string location, Vector3 centre, bool strict)
        {
            if (!IsVillage(location)) return null;
            int ground = Judge(centre, VillageTiers.RadiusOf(location), VillageTiers.SpreadOf(location));
            // A low centre and a wet ring both count as water; the tier is checked only after the
            // ground passes.
            if (ground == VillageSiteMath.LowCentre || ground == VillageSiteMath.WetRing) return "water";
            if (ground == VillageSiteMath.Steep) return "steep";
            if (strict && !VillageTiers.Matches(location, centre)) return "tier";
            return null;
        }

        internal static string KeyOf(Vector3 at)
        {
            return $"{Mathf.RoundToInt(at.x).ToString(CultureInfo.InvariantCulture)},{Mathf.RoundToInt(at.z).ToString(CultureInfo.InvariantCulture)}";
        }

        /// <summary>
        /// Whether the village placed at this position stands below the sea. The cache belongs to
        /// the heightmap it was read from and is emptied when another one appears.
        /// </summary>
        internal static bool Sunk(Vector3 centre)
        {
            WorldGenerator world = WorldGenerator.instance;
            if (world == null) return false;
            // A new heightmap means a new world, so its drowned verdicts start over.
            if (world != _sunkFor)
            {
                _sunkFor = world;
                SunkKnown.Clear();
            }
            string key = KeyOf(centre);
            if (!SunkKnown.TryGetValue(key, out bool sunk))
            {
                sunk = VillageSiteMath.Drowned(world.GetHeight(centre.x, centre.z), Water, SunkMargin);
                SunkKnown[key] = sunk;
            }
            return sunk;
        }

        internal static void ServerTick()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || Time.time < _next) return;
            _next = Time.time + CheckEvery;
            // Tiers sync on every check, even when the rest is skipped below.
            VillageTiers.Sync();
            ZoneSystem zones = ZoneSystem.instance;
            if (!Village.On || zones == null || !zones.LocationsGenerated
                || WorldGenerator.instance == null || ZDOMan.instance == null || ZNet.World == null)
            {
                return;
            }
            if (ZNet.World != _worldFor)
            {
                _worldFor = ZNet.World;
                Checked.Clear();
                _pruned = false;
            }

            // Prune runs once per world; only the unbuilt sites are judged there, and the built
            // ones are judged in the loop below.
            if (!_pruned)
            {
                _pruned = true;
                Prune(zones);
            }

            foreach (ZoneSystem.LocationInstance inst in zones.m_locationInstances.Values)
            {
                if (!inst.m_placed || inst.m_location == null || !IsVillage(inst.m_location.m_prefabName)) continue;
                string key = KeyOf(inst.m_position);
                // Each placed village is judged once per world by its rounded spot, so one that is
                // drowned is only emptied once.
                if (Checked.Add(key) && Sunk(inst.m_position))
                {
                    Drown(inst.m_position);
                }
            }
        }

        /// <summary>Takes unbuilt villages on wet ground off the map, and sets the first village down again if it was one of them.</summary>
        private static void Prune(ZoneSystem zones)
        {
            // Keys are gathered first because the dictionary can't be changed while it is walked.
            List<Vector2s> removed = new List<Vector2s>();
            bool startRemoved = false;
            foreach (KeyValuePair<Vector2s, ZoneSystem.LocationInstance> entry in zones.m_locationInstances)
            {
                ZoneSystem.LocationInstance inst = entry.Value;
                // Only unbuilt villages are removed; a steep site still stands, since only water
                // counts here.
                if (inst.m_placed || inst.m_location == null || !IsVillage(inst.m_location.m_prefabName)) continue;

                int why = Judge(inst.m_position, VillageTiers.RadiusOf(inst.m_location.m_prefabName), VillageTiers.SpreadOf(inst.m_location.m_prefabName));
                if (why == VillageSiteMath.LowCentre || why == VillageSiteMath.WetRing)
                {
                    removed.Add(entry.Key);
                    startRemoved |= inst.m_location.m_prefabName == "MP_VillageStart";
                    Plugin.Log.LogWarning(
                        $"Village site check: the {inst.m_location.m_prefabName} waiting at {Mathf.RoundToInt(inst.m_position.x)}, " +
                        $"{Mathf.RoundToInt(inst.m_position.z)} has not been built yet and its ground {Reason(why)}, " +
                        "so it is taken off the map before anyone reaches it.");
                }
            }

            foreach (Vector2s zone in removed)
            {
                zones.m_locationInstances.Remove(zone);
            }

            // The first village is set down again only when the option for it is still on.
            if (startRemoved && Village.NearTheStart != null && Village.NearTheStart.Value)
            {
                if (VillageStart.Place(zones))
                {
                    Plugin.Log.LogInfo("Village site check: the first village was set down again on dry ground.");
                    return;
                }
                Plugin.Log.LogWarning("Village site check: no dry, level meadows ground was found for the first village, so this world has none near the start.");
            }
        }

        private static string Reason(int why)
        {
            if (why == VillageSiteMath.LowCentre)
            {
                return "sits too close to the water";
            }
            return "runs into the water inside its walls";
        }

        /// <summary>Takes the traders and villagers away from a village that stands under the sea.</summary>
        private static void Drown(Vector3 centre)
        {
            int traderHash = "MP_VillageTrader".GetStableHashCode();
            int villagerHash = Village.VillagerHash;
            int traders = 0;
            int villagers = 0;

            Sector.Clear();
            // Only the village centre's own zone is searched, so villagers beyond it are missed
            // even when they are within ClearReach.
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(centre), new SimulationDistance(1, 0, false), Sector, null);
            List<ZDO> doomed = new List<ZDO>();
            foreach (ZDO zdo in Sector)
            {
                if (zdo == null || !zdo.IsValid() || Utils.DistanceXZ(zdo.GetPosition(), centre) > ClearReach) continue;
                int prefab = zdo.GetPrefab();
                if (prefab == traderHash)
                {
                    traders++;
                }
                else if (prefab == villagerHash)
                {
                    villagers++;
                }
                else
                {
                    // Anything that is not a trader or a villager is left standing.
                    continue;
                }
                doomed.Add(zdo);
            }
            Sector.Clear();

            if (doomed.Count == 0) return;

            foreach (ZDO zdo in doomed)
            {
                // Ownership is taken before each destroy so this session is the one that does the
                // destroying.
                zdo.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(zdo);
            }

            // Falls back to sea level, which makes the rise read 0 when there is no world
            // generator.
            float rise = (WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(centre.x, centre.z) : Water) - Water;
            Plugin.Log.LogWarning(
                $"Village site check: the village at {Mathf.RoundToInt(centre.x)}, {Mathf.RoundToInt(centre.z)} was laid out " +
                $"where the sea washes over its square, which sits {rise.ToString("0.0", CultureInfo.InvariantCulture)} m from the water line. " +
                $"It is left as a drowned ruin with its record kept: {traders} trader(s) and {villagers} villager(s) were taken away, " +
                "nobody moves back in, raids and assaults pass it by, and village folk say the sea took it.");
        }

        /// <summary>The game starts placing a kind of location.</summary>
        internal static void Placing(ZoneSystem.ZoneLocation location)
        {
            string name = location != null && IsVillage(location.m_prefabName) ? location.m_prefabName : null;
            // The tallies start over only when another village kind begins, not on each time slice
            // of the same kind.
            if (name != _counting)
            {
                Count(name);
            }
            _placing = name;
            _location = name != null ? location : null;
        }

        /// <summary>The game stopped placing for now, or for good when <paramref name="more"/> is false.</summary>
        internal static void DonePlacing(bool more)
        {
            // The report is written only when a village kind has finished placing for good; a
            // pause between time slices keeps its counts.
            if (!more && _placing != null)
            {
                try
                {
                    Report();
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"Village site check could not count the villages it placed. The rest carries on. {e.Message}");
                }
                // After the report, the next kind starts counting from zero.
                Count(null);
            }
            _placing = null;
            _location = null;
        }

        private static void Count(string name)
        {
            _counting = name;
            _turnedDown = 0;
            _wet = 0;
            _steep = 0;
            _tier = 0;
        }

        private static void Report()
        {
            ZoneSystem zones = ZoneSystem.instance;
            // With no location known, the wanted count is 0, so nothing is reported as short.
            int wanted = _location != null ? _location.m_quantity : 0;
            int placed = 0;
            if (zones != null)
            {
                foreach (ZoneSystem.LocationInstance inst in zones.m_locationInstances.Values)
                {
                    if (inst.m_location != null && inst.m_location.m_prefabName == _placing)
                    {
                        placed++;
                    }
                }
            }

            string line = $"Village site check: {_placing} has {placed} of {wanted} in this world.";
            if (_turnedDown > 0)
            {
                line += $" MidgardPlus turned down {_turnedDown} spot(s) the game would have taken ({_wet} wet or too low, " +
                        $"{_steep} steep, {_tier} of the wrong danger for its size), so every village stands on dry ground.";
            }
            if (placed < wanted)
            {
                line += " The rest found no free ground that passed the game's own rules for it: its land, the height above the sea, the slope and the distance from other villages.";
                string shapers = WorldShape.Shapers;
                if (shapers != null)
                {
                    // The Riverheim hint is given only for the plain village with tiers off and a
                    // biome mask that leaves out Black Forest.
                    bool meadowsOnly = _placing == "MP_Village" && !VillageTiers.On && _location != null
                        && (_location.m_biome & Heightmap.Biome.BlackForest) == 0;
                    line += " " + shapers + " shapes this land" + (WorldShape.Riverheim & meadowsOnly
                        ? ", and Riverheim keeps its meadows few, low and near the start, so Village biome set to Meadows and Black Forest gives the villages room in new land."
                        : ", so fewer villages may fit than on the game's own land.");
                }
            }
            Plugin.Log.LogInfo(line);
        }

        /// <summary>Turns a spot down for the village being placed by making its terrain delta unacceptable.</summary>
        internal static void Weigh(Vector3 centre, ref float delta)
        {
            if (_placing == null) return;
            // A spot the game's own delta rules already reject is left alone and not counted as
            // turned down.
            if (_location != null && !WorldShapeMath.GameTakes(delta, _location.m_minTerrainDelta, _location.m_maxTerrainDelta)) return;

            string verdict = Verdict(_placing, centre, true);
            if (verdict == null) return;

            _turnedDown++;
            if (verdict == "water")
            {
                _wet++;
            }
            else if (verdict == "steep")
            {
                _steep++;
            }
            else
            {
                _tier++;
            }
            // A delta no range can hold makes the game skip the spot.
            delta = float.MaxValue;
        }
    }
}
