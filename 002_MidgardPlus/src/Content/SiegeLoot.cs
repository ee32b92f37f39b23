using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class SiegeLoot
    {
        public static bool Chest(Vector3 chestAt, int lootTier, int p2) {  return default; }
        public static bool Rare(Vector3 chestAt, int lootTier, int p2, int p3) {  return default; }
    }
}
