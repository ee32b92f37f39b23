using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class CompanionDismiss
    {
        public static bool BelongsTo(ZDO p0, Player owner) {  return default; }
        public static void LeaveBehind(Character character, Container bag, Humanoid humanoid) {  }
        public static string OwnerOf(ZDO zdo) {  return default; }
        public static bool Recorded(ZDO zdo) {  return default; }
        public static bool WasDismissed(ZDO p0) {  return default; }
    }
}
