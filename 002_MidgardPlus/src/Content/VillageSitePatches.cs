/*
 * Hooks the game so VillageSite can act on it. The terrain-delta postfix lets it turn down bad
 * village spots, the ZNet.Update postfix runs the server's site check, and the shutdown prefix
 * empties every village cache so the next world starts afresh. A prefix and postfix pair around
 * PlaceLocations times the placing, passing the start through __state. GenerateStep tells
 * VillageSite which location each step of the time-sliced generator works on, and closes the count
 * when the enumerator ends or throws.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>The game hooks behind <see cref="VillageSite"/>.</summary>
    [HarmonyPatch]
    internal static class VillageSitePatches
    {
        private static bool _failed;

        private static readonly int SiteTiming = Timing.Part("Village site check after ZNet.Update");

        private static readonly int PlaceTiming = Timing.Part("Placing locations in new land (the game's own work and every hook on it)");

        [HarmonyPostfix]
        [HarmonyPatch(typeof(WorldGenerator), "GetTerrainDelta")]
        private static void TurnDownWetSites(Vector3 center, ref float delta)
        {
            // Weigh acts only while a village kind is being placed; it raises delta to
            // float.MaxValue so the game rejects the spot.
            VillageSite.Weigh(center, ref delta);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNet), "Update")]
        private static void CheckSites()
        {
            long started = Timing.Begin();
            try
            {
                VillageSite.ServerTick();
            }
            catch (Exception e)
            {
                // Only the first failure is logged, so a check that keeps throwing does not flood
                // the log; the check is still tried on every update.
                if (!_failed)
                {
                    _failed = true;
                    Plugin.Log.LogWarning($"Village site check tripped up and is skipped for now. The rest carries on. {e.Message}");
                }
            }
            finally
            {
                Timing.Add(SiteTiming, started);
            }
        }

        /// <summary>
        /// Running first here and last in the postfix makes the timed span include every other hook
        /// on PlaceLocations.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(ZoneSystem), "PlaceLocations")]
        private static void PlacingStarts(out long __state)
        {
            __state = Timing.Begin();
        }

        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(ZoneSystem), "PlaceLocations")]
        private static void PlacingDone(long __state)
        {
            Timing.Add(PlaceTiming, __state);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        private static void Forget()
        {
            VillageSite.Reset();
            VillageTiers.Reset();
            VillageLife.Reset();
            VillageMarker.Reset();
            VillageLore.Reset();
            SettlementSiege.Reset();
            Oaths.Reset();
            MosskinMusic.Forget();
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZoneSystem), "GenerateLocations")]
        private static void TiersBeforeLand()
        {
            try
            {
                VillageTiers.Sync();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Village tiers could not set the village counts before the land was made, so the last ones stand. {e.Message}");
            }
        }

        /// <summary>Tells the site check which kind of location each step of the game's placing works on.</summary>
        [HarmonyPatch]
        private static class GenerateStep
        {
            private static FieldInfo _location;

            private static MethodBase TargetMethod()
            {
                MethodInfo sliced = AccessTools.Method(typeof(ZoneSystem), "GenerateLocationsTimeSliced",
                    new[] { typeof(ZoneSystem.ZoneLocation), typeof(Stopwatch), typeof(ZPackage) });
                // The time-sliced generator is an iterator, so the patch targets its MoveNext,
                // where each resumed step runs; the location argument is read from the
                // enumerator's field named location.
                MethodInfo moveNext = sliced != null ? AccessTools.EnumeratorMoveNext(sliced) : null;
                _location = moveNext != null ? AccessTools.Field(moveNext.DeclaringType, "location") : null;
                return moveNext;
            }

            private static void Prefix(object __instance)
            {
                VillageSite.Placing(_location != null ? _location.GetValue(__instance) as ZoneSystem.ZoneLocation : null);
            }

            private static void Postfix(bool __result)
            {
                // MoveNext returns false once the enumerator finishes, which makes DonePlacing
                // report and reset the counts; true means more steps follow.
                VillageSite.DonePlacing(__result);
            }

            private static Exception Finalizer(Exception __exception)
            {
                // A throw inside a step skips the Postfix, so the placing state is closed here;
                // returning the exception lets it carry on up.
                if (__exception != null)
                {
                    VillageSite.DonePlacing(false);
                }
                return __exception;
            }
        }
    }
}
