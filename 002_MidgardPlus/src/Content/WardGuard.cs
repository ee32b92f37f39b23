using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class WardGuard
    {
        public static Synced<bool> Crops;
        public static Synced<float> MonsterDamage;
        public static Synced<bool> Portals;
        public static Synced<bool> Rides;
        public static Synced<bool> Stations;
    }
}
