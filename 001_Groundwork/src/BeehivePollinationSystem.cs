using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace Groundwork;

/// <summary>Beehive capacity: the hive's base capacity, with Path of Valheiman's hive rules when they are bound.</summary>
internal static class BeehivePollinationSystem
{
    /// <summary>The honey a hive holds at most. With checkBiome, a hive outside its biome holds none.</summary>
    internal static int GetEffectiveMaxHoney(Beehive hive, bool checkBiome)
    {
        if (!hive) return 0;
        if (checkBiome && PathOfValheimanCompatSystem.IsActive && !PathOfValheimanCompatSystem.CheckHiveBiome(hive))
            return 0;
        return PathOfValheimanCompatSystem.HiveBaseCapacity(hive);
    }

    /// <summary>
    /// With Path of Valheiman's hive rules bound, a hive making honey (and its hover telling what it
    /// holds) has the effective capacity, and makes each honey faster by PoV's hive speed; its own
    /// values come back after the call.
    /// </summary>
    [HarmonyPatch]
    private static class HiveRates
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.DeclaredMethod(typeof(Beehive), "UpdateBees");
            yield return AccessTools.DeclaredMethod(typeof(Beehive), nameof(Beehive.GetHoverText));
        }

        private static void Prefix(Beehive __instance, out (int Capacity, float SecondsPerHoney) __state)
        {
            __state = (__instance.m_maxHoney, __instance.m_secPerUnit);
            if (!PathOfValheimanCompatSystem.IsActive) return;
            __instance.m_maxHoney = GetEffectiveMaxHoney(__instance, false);
            __instance.m_secPerUnit /= PathOfValheimanCompatSystem.HiveSpeedMultiplier(__instance);
        }

        private static void Finalizer(Beehive __instance, (int Capacity, float SecondsPerHoney) __state)
        {
            __instance.m_maxHoney = __state.Capacity;
            __instance.m_secPerUnit = __state.SecondsPerHoney;
        }
    }
}
