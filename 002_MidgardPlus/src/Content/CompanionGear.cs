using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class CompanionGear
    {
        public static bool BagReady(Container bag) {  return default; }
        public static void DropAll(Container bag, Humanoid humanoid, Vector3 position) {  }
        public static bool IsGiven(ItemDrop.ItemData it) {  return default; }
        public static void RestoreWorn(ZNetView nview, Container bag, Humanoid humanoid, Vector3 position) {  }
        public static void SaveWorn(ZNetView nview, Humanoid humanoid) {  }
        public static void SyncGear(Container bag, Humanoid humanoid) {  }
        public static bool TryEat(Character character, Container bag, Tameable tameable) {  return default; }
        public static void ValidateGrid(Container bag) {  }
    }
}
