using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class CompanionLoadout
    {
        public static bool Fits(ItemDrop.ItemData it) {  return default; }
        public static char Mode(Character loutBody) {  return default; }
        public static bool NoWeapons(Character character) {  return default; }
        public static bool On;
    }
}
