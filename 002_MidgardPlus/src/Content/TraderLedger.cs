using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class TraderLedger
    {
        public static Synced<string> BossLocks;
        public static Synced<int> BuybackMinutes;
        public static Synced<string> ExtraGoods;
        public static Synced<int> RepairCoins;
    }
}
