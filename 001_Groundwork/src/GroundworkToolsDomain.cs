using System;
using HarmonyLib;

namespace Groundwork;

internal enum CropHoverHintMode { Off, On }

/// <summary>The tool-side settings other parts read.</summary>
internal static class GroundworkToolsDomain
{
    /// <summary>Whether hovering a crop shows its remaining growth.</summary>
    internal static CropHoverHintMode CropHoverHintMode =>
        GroundworkPlugin.Settings?.Tools.CropHoverHints.Value ?? CropHoverHintMode.Off;

    /// <summary>While the hints are on, hovering a healthy growing crop shows its remaining growth.</summary>
    [HarmonyPatch(typeof(Plant), nameof(Plant.GetHoverText))]
    private static class CropHoverHint
    {
        private static void Postfix(Plant __instance, ref string __result)
        {
            if (CropHoverHintMode != CropHoverHintMode.On || __instance.GetStatus() != Plant.Status.Healthy ||
                !FarmingSkillSystem.TryGetPlantRemainingGrowthSeconds(__instance, out float remaining)) return;
            __result += "\n" + GroundworkLocalization.Format("groundwork_crop_growth", "Grows in {0}",
                GroundworkLocalization.FormatDuration((int)Math.Ceiling(remaining)));
        }
    }
}
