using System;
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// Creatures past two stars: a spawn that can reach two stars keeps rolling with its own chance for each star
    /// after, up to the limit for the spot (Most creature stars, the biome's own limit, and with Stars follow bosses
    /// beaten two plus the bosses down). Past two stars a creature grows by Size per extra star and shows a gold +N
    /// after its name, beside its two stars. Bosses, tames and players are never touched.
    /// </summary>
    [HarmonyPatch]
    internal static partial class StarLevels
    {
        public static Synced<bool> FollowBosses;
        public static Synced<int> MostStars;
        public static Synced<string> MostStarsByBiome;
        public static Synced<float> SizePerStar;

        private static bool Touched(Character body) => body != null && !body.IsBoss() && !body.IsTamed() && !body.IsPlayer();

        /// <summary>The most stars a creature may spawn with at this spot.</summary>
        internal static int Limit(Vector3 at)
        {
            int most = MostStars?.Value ?? 2;
            Heightmap.Biome biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(at) : Heightmap.Biome.None;
            if (MostStarsByBiome != null && ItemTuning.Pairs(MostStarsByBiome.Value, "Most stars by biome").TryGetValue(biome.ToString(), out float own)) most = Mathf.RoundToInt(own);
            if (FollowBosses != null && FollowBosses.Value) most = Mathf.Min(most, 2 + Sieges.BossesBeaten());
            return Mathf.Clamp(most, 2, 10);
        }

        /// <summary>The spawn's top level is raised for this one spawn, so the game's own roll goes on past two stars.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(SpawnSystem), "Spawn")]
        private static void RollOn(SpawnSystem.SpawnData critter, Vector3 spawnPoint, out int __state)
        {
            __state = critter.m_maxLevel;
            if (critter.m_maxLevel >= 3 && critter.m_prefab != null && Touched(critter.m_prefab.GetComponent<Character>()))
            {
                critter.m_maxLevel = Mathf.Max(critter.m_maxLevel, Limit(spawnPoint) + 1);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(SpawnSystem), "Spawn")]
        private static void RollBack(SpawnSystem.SpawnData critter, int __state)
        {
            if (__state > 0) critter.m_maxLevel = __state;
        }

        /// <summary>Each star past two adds its share of the creature's own size, up to two and a half times.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "SetLevel")]
        private static void Grow(Character __instance, int level)
        {
            float share = SizePerStar?.Value ?? 0f;
            if (level <= 3 || share <= 0f || !Touched(__instance))
            {
                return;
            }
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(__instance.gameObject)) : null;
            __instance.transform.localScale = (prefab != null ? prefab.transform.localScale : Vector3.one) * Mathf.Min(2.5f, 1f + share * (level - 3));
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "GetHoverName")]
        private static void Plus(Character __instance, ref string __result)
        {
            if (__instance.GetLevel() > 3 && Touched(__instance))
            {
                __result += " <color=#FFD700>+" + (__instance.GetLevel() - 3) + "</color>";
            }
        }
    }
}
