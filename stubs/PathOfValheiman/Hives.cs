// Stand-in for the Path of Valheiman mod (treextr.pathofvalheiman): beehives. HiveCapacity raises a
// hive's capacity (CraftBee.Max), HiveSpeed and the Meadows bonus make it produce faster (a
// borrowed, shorter time per honey during UpdateBees), and a full hive swarms.
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>A value changed for the span of one call, and the value it had before.</summary>
    public sealed class Borrowed
    {
        public readonly float Original;
        private Borrowed(float original) { Original = original; }

        /// <summary>Divides the value by 1 + bonus (a bonus at or below 0 keeps it) and remembers the original.</summary>
        public static Borrowed Faster(ref float value, float bonus)
        {
            Borrowed borrowed = new Borrowed(value);
            if (bonus > 0f) value /= 1f + bonus;
            return borrowed;
        }
    }

    public static class CraftBee
    {
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Beehive, Base> Bases = new ConditionalWeakTable<Beehive, Base>();
        private sealed class Base { internal int Capacity; }

        /// <summary>The hive's own capacity (as first seen) plus the HiveCapacity stat.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int Max(Beehive hive)
        {
            Base seen = Bases.GetValue(hive, h => new Base { Capacity = h.m_maxHoney });
            return seen.Capacity + (int)Gathering.S.Get(Stat.HiveCapacity);
        }

        /// <summary>A hive in the Meadows works faster by the hive.meadow tunable.</summary>
        public static float MeadowBonus(Beehive hive) =>
            Heightmap.FindBiome(hive.transform.position) == Heightmap.Biome.Meadows ? Tunables.Of("hive.meadow") : 0f;

        /// <summary>A full hive swarms: it is marked swarming.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Swarming(Beehive hive)
        {
            ZNetView view = hive.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            bool full = hive.GetHoneyLevel() >= Max(hive);
            if (view.GetZDO().GetBool("pov_swarming", false) != full)
            {
                view.GetZDO().Set("pov_swarming", full);
                if (full) Plugin.Log.LogInfo("Hive swarming at " + hive.GetHoneyLevel() + " honey.");
            }
        }

        /// <summary>During UpdateBees the hive holds its raised capacity.</summary>
        [HarmonyPatch(typeof(Beehive), nameof(Beehive.UpdateBees))]
        public static class Hive_Update
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Prefix(Beehive __instance, ref int ___m_maxHoney)
            {
                ___m_maxHoney = Max(__instance);
            }
        }

        /// <summary>The hover shows the raised capacity.</summary>
        [HarmonyPatch(typeof(Beehive), nameof(Beehive.GetHoverText))]
        public static class Hive_Hover
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Prefix(Beehive __instance, ref int ___m_maxHoney)
            {
                ___m_maxHoney = Max(__instance);
            }
        }
    }

    public static class Conveniences
    {
        [HarmonyPatch(typeof(Beehive), nameof(Beehive.UpdateBees))]
        public static class Beehive_UpdateBees
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Prefix(Beehive __instance, ref Borrowed __state)
            {
                __state = Borrowed.Faster(ref __instance.m_secPerUnit, Credit.Bonus(__instance.GetComponent<ZNetView>(), "hive") + CraftBee.MeadowBonus(__instance));
            }

            public static void Postfix(Beehive __instance, Borrowed __state)
            {
                if (__state != null) __instance.m_secPerUnit = __state.Original;
            }
        }
    }

    public static class CraftWorkHooks
    {
        /// <summary>Each honey made: a hive that reached its capacity swarms.</summary>
        [HarmonyPatch(typeof(Beehive), nameof(Beehive.IncreseLevel))]
        public static class Honey
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Postfix(Beehive __instance, int i)
            {
                if (__instance.GetHoneyLevel() >= CraftBee.Max(__instance)) CraftBee.Swarming(__instance);
            }
        }
    }
}
