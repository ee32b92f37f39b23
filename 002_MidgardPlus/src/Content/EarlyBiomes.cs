using System;
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// A spawn that waits for a boss stays out of the biomes before that boss's own: the Meadows keep what needs
    /// Eikthyr or nothing, the Black Forest what needs the Elder or less, and so on up to the Mistlands. Raids and
    /// events are not touched; within Early biomes safe radius of the world's middle, or everywhere when it is 0.
    /// </summary>
    [HarmonyPatch]
    internal static partial class EarlyBiomes
    {
        public static Synced<bool> Enabled;
        public static Synced<int> Radius;

        /// <summary>The biomes in the order of their bosses, as Sieges.BossKeys are.</summary>
        private static readonly Heightmap.Biome[] Early = { Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain, Heightmap.Biome.Plains, Heightmap.Biome.Mistlands };

        [HarmonyPrefix]
        [HarmonyPatch(typeof(SpawnSystem), "Spawn")]
        private static bool StayEarly(SpawnSystem.SpawnData critter, Vector3 spawnPoint, bool eventSpawner)
        {
            if (Enabled == null || !Enabled.Value || eventSpawner || Radius.Value > 0 && Utils.LengthXZ(spawnPoint) > Radius.Value)
            {
                return true;
            }
            int biome = Array.IndexOf(Early, WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(spawnPoint) : Heightmap.Biome.None);
            return biome < 0 || Array.IndexOf(Sieges.BossKeys, critter.m_requiredGlobalKey) <= biome;
        }
    }
}
