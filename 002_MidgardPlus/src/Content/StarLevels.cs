using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class StarLevels
    {
        public static Synced<bool> FollowBosses;
        public static Synced<int> MostStars;
        public static Synced<string> MostStarsByBiome;
        public static Synced<float> SizePerStar;
    }
}
