using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class VillageTierMath
    {
        public static Heightmap.Biome Biomes(VillageTier tier) {  return default; }
        public static int Coins(VillageTier p0, int share) {  return default; }
        public static int Count(VillageTier p0, float p1, int count) {  return default; }
        public static float Danger(int p0, object p1, object layout) {  return default; }
        public static float Defence(VillageTier p0, float p1) {  return default; }
        public static int Index(VillageTier p0) {  return default; }
        public static int Loot(VillageTier p0, int count) {  return default; }
        public static int LootTier(VillageTier p0, int tier, int p2) {  return default; }
        public static int Quantity(VillageTier tier, object value) {  return default; }
        public static float[] Radii = new float[0];
        public static float RaidDistance(VillageTier p0, float now) {  return default; }
        public static int SeatRank(VillageTier p0) {  return default; }
        public static float[] Spreads = new float[0];
        public static int Stars(float p0, float value, bool champion) {  return default; }
        public static bool StoneRing(VillageTier p0) {  return default; }
        public static int Strength(VillageTier p0, int tier, int p2) {  return default; }
        public static VillageTier TierOf(float p0) {  return default; }
        public static float[] WallRadii = new float[0];
    }
}
