using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// The number rules of the village tiers, free of the game: how dangerous a spot is (its biome and how far out
    /// it lies), which tier that danger gives, and what each tier changes in size, walls, sieges and loot. Every
    /// table runs hamlet, village, town, stronghold.
    /// </summary>
    internal static partial class VillageTierMath
    {
        /// <summary>How far each tier's buildings reach from its middle.</summary>
        public static float[] Radii = { 18f, 26f, 34f, 44f };
        /// <summary>The most the ground may fall across each tier's site.</summary>
        public static float[] Spreads = { 6f, 8f, 10f, 12f };
        /// <summary>The wall ring of each tier; only a stronghold has one.</summary>
        public static float[] WallRadii = { 0f, 0f, 0f, 38f };

        /// <summary>The danger above which each tier begins: under 1 a hamlet, under 3 a village, under 5 a town, beyond a stronghold.</summary>
        private static readonly float[] From = { 1f, 3f, 5f };

        private static readonly int[] CountAdds = { -1, 0, 1, 2 };
        private static readonly int[] StrengthAdds = { -1, 0, 0, 1 };
        private static readonly float[] Defences = { 0f, 0.1f, 0.2f, 0.35f };
        private static readonly int[] LootAdds = { -1, 0, 1, 2 };
        private static readonly int[] LootTierAdds = { 0, 0, 1, 1 };
        private static readonly float[] CoinShares = { 0.5f, 1f, 1.5f, 2f };
        private static readonly float[] RaidFurther = { -5f, 0f, 5f, 10f };

        /// <summary>A tier as an index into the tables; the identity for the four tiers.</summary>
        public static int Index(VillageTier tier)
        {
            return Mathf.Clamp((int)tier, 0, 3);
        }

        /// <summary>The biome's own danger plus up to two for lying at the world's edge.</summary>
        public static float Danger(int biome, float distance, float layout)
        {
            float own;
            switch ((Heightmap.Biome)biome)
            {
                case Heightmap.Biome.BlackForest: own = 1f; break;
                case Heightmap.Biome.Swamp: own = 2f; break;
                case Heightmap.Biome.Ocean: own = 2f; break;
                case Heightmap.Biome.Mountain: own = 3f; break;
                case Heightmap.Biome.Plains: own = 4f; break;
                case Heightmap.Biome.Mistlands: own = 5f; break;
                case Heightmap.Biome.AshLands:
                case Heightmap.Biome.DeepNorth: own = 6f; break;
                default: own = 0f; break;
            }

            float edge = layout > 0f ? Mathf.Clamp01(distance / layout) * 2f : 0f;
            return own + edge;
        }

        public static VillageTier TierOf(float danger)
        {
            if (danger < From[0]) return VillageTier.Hamlet;
            if (danger < From[1]) return VillageTier.Village;
            if (danger < From[2]) return VillageTier.Town;
            return VillageTier.Stronghold;
        }

        /// <summary>The biomes a tier's location is placed in.</summary>
        public static Heightmap.Biome Biomes(VillageTier tier)
        {
            switch (tier)
            {
                case VillageTier.Hamlet: return Heightmap.Biome.Meadows;
                case VillageTier.Village: return Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains;
                case VillageTier.Town: return Heightmap.Biome.BlackForest | Heightmap.Biome.Plains | Heightmap.Biome.Mountain;
                default: return Heightmap.Biome.Plains | Heightmap.Biome.Mountain | Heightmap.Biome.Mistlands | Heightmap.Biome.AshLands;
            }
        }

        /// <summary>How many of a tier new land gets at a rarity of 0 to 200 percent.</summary>
        public static int Quantity(VillageTier tier, int rarity)
        {
            int[] usual = { 20, 30, 12, 6 };
            return Mathf.RoundToInt(usual[Index(tier)] * Mathf.Clamp(rarity, 0, 200) / 100f);
        }

        /// <summary>The fighters of a siege: the tier's own change, and one more for each two of danger past a village's.</summary>
        public static int Count(VillageTier tier, float danger, int count)
        {
            return Mathf.Max(1, count + CountAdds[Index(tier)] + Mathf.Max(0, Mathf.FloorToInt((danger - From[0]) / 2f)));
        }

        public static int Strength(VillageTier tier, int strength, int max)
        {
            return Mathf.Clamp(strength + StrengthAdds[Index(tier)], 0, max);
        }

        /// <summary>The share of a hit the village's defenders shrug off.</summary>
        public static float Defence(VillageTier tier, float danger)
        {
            return Mathf.Clamp(Defences[Index(tier)] + danger * 0.02f, 0f, 0.5f);
        }

        /// <summary>How high a seat of a faction the tier makes: none for a hamlet, three for a stronghold.</summary>
        public static int SeatRank(VillageTier tier)
        {
            return Index(tier);
        }

        public static bool StoneRing(VillageTier tier)
        {
            return WallRadii[Index(tier)] > 0f;
        }

        public static int Loot(VillageTier tier, int count)
        {
            return Mathf.Max(1, count + LootAdds[Index(tier)]);
        }

        public static int LootTier(VillageTier tier, int lootTier, int max)
        {
            return Mathf.Clamp(lootTier + LootTierAdds[Index(tier)], 0, max);
        }

        public static int Coins(VillageTier tier, int share)
        {
            return Mathf.Max(0, Mathf.RoundToInt(share * CoinShares[Index(tier)]));
        }

        /// <summary>How far out the raiders gather, never nearer than ten metres.</summary>
        public static float RaidDistance(VillageTier tier, float now)
        {
            return Mathf.Max(10f, now + RaidFurther[Index(tier)]);
        }

        /// <summary>
        /// The level a garrison fighter is born at (1 is no star): a star for each three of danger, one more on a roll
        /// under the rest, and one for the champion, at most two stars.
        /// </summary>
        public static int Stars(float danger, float roll, bool champion)
        {
            float thirds = Mathf.Max(0f, danger) / 3f;
            int stars = Mathf.FloorToInt(thirds);
            if (roll < thirds - stars) stars++;
            if (champion) stars++;
            return 1 + Mathf.Clamp(stars, 0, 2);
        }
    }
}
