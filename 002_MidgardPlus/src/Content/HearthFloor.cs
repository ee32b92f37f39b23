using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    [HarmonyPatch]
    internal static partial class HearthFloor
    {
        public static Synced<bool> Enabled;

        internal const string PrefabName = "MP_HearthFloor";

        /// <summary>
        /// The raised hearth floor in the hammer's furniture tab while its setting is on: a 2 by 2 bed of stone half a
        /// metre high, for 10 stone and 2 wood at a workbench. Being stone, a fire may stand on it on a wooden floor.
        /// </summary>
        internal static void Register() => Features.AddBlank(PrefabName, new Vector3(2f, 0.5f, 2f), WearNTear.MaterialType.Stone,
            "hearth_floor", PieceCategories.Furniture, CraftingStations.Workbench, () => Enabled != null && Enabled.Value, ("Stone", 10), ("Wood", 2));

        /// <summary>It counts as stone for fires but bears its weight like wood: its support is worked out as wood's.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(WearNTear), "GetMaterialProperties")]
        private static void AsWood(WearNTear __instance, out bool __state)
        {
            __state = Utils.GetPrefabName(__instance.gameObject) == PrefabName && __instance.m_materialType == WearNTear.MaterialType.Stone;
            if (__state) __instance.m_materialType = WearNTear.MaterialType.Wood;
        }

        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(WearNTear), "GetMaterialProperties")]
        private static void AsWoodDone(WearNTear __instance, bool __state)
        {
            if (__state) __instance.m_materialType = WearNTear.MaterialType.Stone;
        }
    }
}
