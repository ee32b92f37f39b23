using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class BuildGuard
    {
        public static Synced<bool> BoatsUnhurt;
        public static Synced<bool> BoatsWaterproof;
        public static Synced<bool> CartsUnhurt;
        public static Synced<bool> CartsWaterproof;
        public static Synced<bool> FiresOnWood;
        public static Synced<string> Pieces;
        public static bool SparesWetWear(WearNTear wear) {  return default; }
    }
}
