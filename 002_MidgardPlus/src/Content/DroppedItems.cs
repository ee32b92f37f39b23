using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class DroppedItems
    {
        public static Synced<bool> IntoChests;
        public static Synced<bool> SafePlaces;
        public static Synced<int> VanishMinutes;
    }
}
