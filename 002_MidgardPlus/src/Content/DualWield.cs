using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class DualWield
    {
        public static void AfterAttack(bool result) {  }
        public static void BeforeAttack(Humanoid instance, bool secondaryAttack) {  }
        public static void EquipHeldBack(Player instance, List<ItemDrop.ItemData> state) {  }
        public static bool EquipOffHand(Player player, ItemDrop.ItemData item, bool triggerEquipEffects) {  return default; }
        public static Humanoid ForcedFor;
        public static ItemDrop.ItemData ForcedWeapon;
        public static bool FromQueue;
        public static List<ItemDrop.ItemData> HoldBackOffHands(Player instance) { return new List<ItemDrop.ItemData>(); }
        public static bool Loading;
        public static void NoteToggle(Player instance, ItemDrop.ItemData item) {  }
        public static void Restore() {  }
        public static ItemDrop.ItemData RightItem(Humanoid instance) {  return default; }
        public static bool ShowBoth(Humanoid instance, bool onlyRightHand, bool animation) {  return default; }
        public static bool Stance(Humanoid instance) {  return default; }
        public static void TellWhyNot(Player player, ItemDrop.ItemData item) {  }
        public static bool WantsOffHand(Player player, ItemDrop.ItemData item) {  return default; }
    }
}
