using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class Collectors
    {
        public static Synced<int> Capacity;
        public static Synced<float> FeatherMinutes;
        public static Synced<bool> FeatherOn;
        public static Synced<bool> FillChests;
        public static Synced<float> GuckMinutes;
        public static Synced<bool> GuckOn;
        public static Synced<float> TarMinutes;
        public static Synced<bool> TarOn;
    }
}
