using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// For a world that already exists: the places this mod adds are put into
    /// land nobody has walked yet, once, by whoever hosts the world.
    /// </summary>
    internal static class OldWorlds
    {
        internal static Synced<bool> Enabled;

        /// <summary>
        /// Upper bound on random spots tried per place, so a place whose rules almost nothing fits
        /// cannot loop without end; it may end up with fewer copies than its quantity.
        /// </summary>
        private const int Tries = 60000;
        // Two reflected calls: ZoneSystem.IsZoneGenerated and
        // ZoneSystem.RegisterLocation. They are private instance methods, so
        // they are reached through delegates bound at run time.
        private delegate bool ZoneDone(ZoneSystem zones, Vector2s zone);
        private delegate void PutLocation(ZoneSystem zones, ZoneSystem.ZoneLocation location, Vector3 pos, bool generated);

        private static ZoneDone _zoneDone;
        private static PutLocation _putLocation;
        /// <summary>
        /// Set before the lookup, so a lookup that fails is tried only once per run and not every
        /// tick.
        /// </summary>
        private static bool _lookedUp;

        private static bool _done;
        /// <summary>
        /// Next time, in Time.time seconds, that Tick does any work; it is not reset by Forget.
        /// </summary>
        private static float _next;

        // How long the game has been busy working out where places go, first
        // noted while it is still doing so, so a server that never manages it
        // says so once instead of going quiet forever.
        private static float _waitingSince;
        /// <summary>
        /// The five-minute warning is logged at most once per session; Forget clears it.
        /// </summary>
        private static bool _moaned;

        // Finding the game's own placing machinery once, and admitting when it
        // is not there.
        private static bool Ready()
        {
            if (!_lookedUp)
            {
                _lookedUp = true;
                _zoneDone = SafeAccess.Call<ZoneDone>(
                    typeof(ZoneSystem), "IsZoneGenerated", typeof(Vector2s));
                _putLocation = SafeAccess.Call<PutLocation>(
                    typeof(ZoneSystem), "RegisterLocation", typeof(ZoneSystem.ZoneLocation), typeof(Vector3), typeof(bool));
                if (_zoneDone == null || _putLocation == null)
                {
                    Plugin.Log.LogWarning("MidgardPlus could not reach the game's own location placing, so new places cannot be put into an old world and it is left exactly as it was. Everything else still works.");
                }
            }
            return _zoneDone != null && _putLocation != null;
        }

        internal static bool On
        {
            get { return Enabled != null && Enabled.Value; }
        }

        /// <summary>
        /// Called when the network shuts down, so the next world loaded is checked again from the
        /// start.
        /// </summary>
        internal static void Forget()
        {
            _done = false;
            _waitingSince = 0f;
            _moaned = false;
        }

        internal static void Tick()
        {
            // Driven from the one update loop the mod already has, two seconds
            // at a time, and only until it is done. Once it is done this costs
            // one comparison and returns.
            if (!On || _done || Time.time < _next) return;
            _next = Time.time + 2f;

            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null || ZNet.instance == null) return;

            // The game works out where every place goes once, the first time a
            // host loads a world, and that takes a while on a server that is
            // still starting. So ask on the running game until it is done.
            if (_waitingSince <= 0f) _waitingSince = Time.time;

            // Checked before the wait for places to be worked out, so a client stops for good on
            // its first tick.
            if (!ZNet.instance.IsServer())
            {
                // Decided once, by whoever hosts.
                _done = true;
                Plugin.Log.LogInfo("New places for an old world are decided by whoever hosts, so this client leaves it alone. Ask the host to turn it on.");
                return;
            }

            if (!zones.LocationsGenerated)
            {
                // Measured from the first tick that got this far; 300 seconds is five minutes.
                if (Time.time - _waitingSince > 300f && !_moaned)
                {
                    _moaned = true;
                    Plugin.Log.LogWarning("Five minutes waiting for the game to finish working out where places go, so no new places have been put into this world yet. It will still happen the moment the game is done.");
                }
                return;
            }

            SeedIfOld(zones);
        }

        internal static void SeedIfOld(ZoneSystem zones)
        {
            try
            {
                // Any exception, including one from the reflected calls, ends the work for this
                // session instead of retrying every two seconds.
                Seed(zones);
            }
            catch (Exception e)
            {
                // This runs once, for a world that already existed: a failure
                // is said out loud and then the world is left exactly as it was.
                _done = true;
                Plugin.Log.LogWarning("Could not put new places into this old world, so it stays exactly as it was and everything else still works. " + e.Message);
            }
        }

        private static void Seed(ZoneSystem zones)
        {
            // Guards repeat what Tick checks, because SeedIfOld is internal and may be called on
            // its own.
            if (!On || _done || zones == null || !zones.LocationsGenerated) return;
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (!Ready()) return;
            // Marked done before any placing, so a throw halfway never leads to a second pass that
            // would place some places twice.
            _done = true;

            // How many of each place the world already has.
            Dictionary<string, int> have = new Dictionary<string, int>();
            // Keyed by zone, so each zone holds at most one place; prefabs with no name are not
            // counted.
            foreach (KeyValuePair<Vector2s, ZoneSystem.LocationInstance> found in zones.m_locationInstances)
            {
                string prefab = found.Value.m_location?.m_prefabName ?? "";
                if (prefab.Length == 0) continue;
                int before;
                have[prefab] = have.TryGetValue(prefab, out before) ? before + 1 : 1;
            }

            List<string> placed = new List<string>();
            foreach (ZoneSystem.ZoneLocation mine in zones.m_locations)
            {
                if (mine == null || !mine.m_enable) continue;
                string prefab = mine.m_prefabName;
                // Only this mod's own places, told apart by the "MP_" prefix; the game's own are
                // never added.
                if (prefab == null || !prefab.StartsWith("MP_")) continue;
                // All or nothing per kind: even one copy already in the world means none are
                // added, so a world seeded once is never seeded again.
                if (have.ContainsKey(prefab)) continue;

                int put = Scatter(zones, mine);
                if (put > 0) placed.Add(prefab + " x" + put);
            }

            if (placed.Count > 0)
            {
                Plugin.Log.LogInfo("This world was made before these places existed, so they were put into land nobody has walked yet: "
                    + String.Join(", ", placed.ToArray()) + ". Ground you have already explored or built on is untouched, and nothing already standing was moved.");
            }
            else
            {
                Plugin.Log.LogInfo("Nothing new to put into this world: every place MidgardPlus adds is already in its map.");
            }
        }

        /// <summary>
        /// Tries random spots within the world and keeps those that pass the
        /// location's own rules, only in zones that are not generated yet.
        /// </summary>
        private static int Scatter(ZoneSystem zones, ZoneSystem.ZoneLocation location)
        {
            // A negative quantity counts as zero, so such a place is skipped.
            int quantity = Mathf.Max(0, location.m_quantity);
            if (quantity == 0) return 0;

            int placed = 0;
            // Seeded from the prefab name's stable hash, so the same world and place try the same
            // spots in the same order every time.
            System.Random random = new System.Random(location.m_prefabName.GetStableHashCode());
            // How far out to look, taken from the world's shape.
            float reach = WorldShape.Layout;
            // Distances scale with a bigger world's land, and stay exact for a
            // normal one.
            float near = WorldShapeMath.Scaled(location.m_minDistance, WorldShape.PlaceScale);
            float far = WorldShapeMath.Scaled(location.m_maxDistance, WorldShape.PlaceScale);

            for (int i = 0; i < Tries && placed < quantity; i++)
            {
                // Uniform in a square from -reach to +reach on both axes; the distance checks
                // below trim it to a ring.
                float x = (float)(random.NextDouble() * 2.0 - 1.0) * reach;
                float z = (float)(random.NextDouble() * 2.0 - 1.0) * reach;
                Vector3 pos = new Vector3(x, 0f, z);

                float distance = pos.magnitude;
                if (distance < near) continue;
                // A maximum distance of zero or less means no outer limit.
                if (far > 0f && distance > far) continue;

                Vector2s zone = ZoneSystem.GetZone(pos);
                // A zone the game has already generated is ground a player has been near, so it is
                // left alone.
                if (_zoneDone(zones, zone)) continue;
                // One place per zone, which also stops two copies made in this loop from sharing a
                // zone.
                if (zones.m_locationInstances.ContainsKey(zone)) continue;

                Heightmap.Biome biome = WorldGenerator.instance.GetBiome(pos.x, pos.z);
                if ((location.m_biome & biome) == 0) continue;

                float groundHeight = WorldGenerator.instance.GetHeight(pos.x, pos.z);
                // Altitude is measured above water level, the same way the location's own limits
                // are written.
                float altitude = groundHeight - zones.m_waterLevel;
                if (altitude < location.m_minAltitude || altitude > location.m_maxAltitude) continue;

                Vector3 normal;
                float delta;
                WorldGenerator.instance.GetTerrainDelta(pos, location.m_exteriorRadius, out delta, out normal);
                if (delta > location.m_maxTerrainDelta || delta < location.m_minTerrainDelta) continue;

                // A site that does not fit its ground is skipped.
                if (!VillageSite.Fits(location.m_prefabName, pos)) continue;

                // Height is set only after every check, from the generator's ground height at that
                // spot.
                pos.y = groundHeight;
                // Same call the game makes for its own places.
                _putLocation(zones, location, pos, false);
                placed++;
            }
            return placed;
        }
    }

    [HarmonyPatch]
    internal static class OldWorldsPatches
    {
        [HarmonyPostfix, HarmonyPatch(typeof(ZNet), "Shutdown")]
        private static void ForgetOnLeaving()
        {
            OldWorlds.Forget();
        }
    }
}
