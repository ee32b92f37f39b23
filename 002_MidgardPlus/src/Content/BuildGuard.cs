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
        /// <summary>A boat or a cart that its "take no water damage" setting keeps from wearing down while wet.</summary>
        public static bool SparesWetWear(WearNTear wear)
        {
            if (wear == null) return false;
            if (BoatsWaterproof != null && BoatsWaterproof.Value && wear.GetComponent<Ship>() != null) return true;
            return CartsWaterproof != null && CartsWaterproof.Value && wear.GetComponent<Vagon>() != null;
        }
    }
}
