using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    [HarmonyPatch]
    internal static partial class MaterialSupport
    {
        public static Synced<string> Reach;
        public static Synced<string> Strength;

        private static string _strengthText, _reachText;
        private static readonly Dictionary<WearNTear.MaterialType, float> StrengthBy = new Dictionary<WearNTear.MaterialType, float>();
        private static readonly Dictionary<WearNTear.MaterialType, float> ReachBy = new Dictionary<WearNTear.MaterialType, float>();

        /// <summary>
        /// The material words of the settings: wood, corewood, stone, iron, marble, ashstone (grausten), ancient, ice
        /// and timber. Ice and timber are the game's materials after ancient (7 and 8; 8 is wooden, as the wet wear
        /// counts it).
        /// </summary>
        public static bool TryMaterial(string entry, out WearNTear.MaterialType type)
        {
            switch ((entry ?? "").Trim().ToLowerInvariant())
            {
                case "wood": type = WearNTear.MaterialType.Wood; return true;
                case "corewood": type = WearNTear.MaterialType.HardWood; return true;
                case "stone": type = WearNTear.MaterialType.Stone; return true;
                case "iron": type = WearNTear.MaterialType.Iron; return true;
                case "marble": type = WearNTear.MaterialType.Marble; return true;
                case "ashstone": case "grausten": type = WearNTear.MaterialType.Ashstone; return true;
                case "ancient": type = WearNTear.MaterialType.Ancient; return true;
                case "ice": type = (WearNTear.MaterialType)7; return true;
                case "timber": type = (WearNTear.MaterialType)8; return true;
                default: type = default; return false;
            }
        }

        /// <summary>
        /// Reads "material:number, ..." again when its text changed: each number held to 0.25 to 5; an entry that is
        /// no material and number is logged and left out.
        /// </summary>
        private static void Read(Synced<string> setting, ref string seen, Dictionary<WearNTear.MaterialType, float> into)
        {
            string text = setting?.Value ?? "";
            if (text == seen) return;
            seen = text;
            into.Clear();
            foreach (string raw in text.Split(','))
            {
                string entry = raw.Trim();
                if (entry.Length == 0) continue;
                string[] parts = entry.Split(':');
                if (parts.Length == 2 && TryMaterial(parts[0], out var type)
                    && float.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float number))
                    into[type] = Mathf.Clamp(number, 0.25f, 5f);
                else Plugin.Log.LogWarning("Support by material: '" + entry + "' is not a material and a number, like stone:2, so it is left out.");
            }
        }

        /// <summary>Strength multiplies what the material carries at most; reach divides what it loses a step, so it carries that much further.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(WearNTear), "GetMaterialProperties")]
        private static void ByMaterial(WearNTear __instance, ref float maxSupport, ref float horizontalLoss, ref float verticalLoss)
        {
            Read(Strength, ref _strengthText, StrengthBy);
            Read(Reach, ref _reachText, ReachBy);
            if (StrengthBy.TryGetValue(__instance.m_materialType, out float strength)) maxSupport *= strength;
            if (ReachBy.TryGetValue(__instance.m_materialType, out float reach))
            {
                horizontalLoss /= reach;
                verticalLoss /= reach;
            }
        }
    }
}
