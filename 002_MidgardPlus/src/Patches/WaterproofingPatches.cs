using HarmonyLib;
using MidgardPlus.Content;

namespace MidgardPlus.Patches
{
    /// <summary>
    /// Waterproofing's standing parts: the RPC, registered on every build
    /// piece as it wakes, and the extra line in the hover text.
    /// </summary>
    [HarmonyPatch]
    internal static class WaterproofingPatches
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Awake))]
        private static void RegisterWaterproofRpc(WearNTear __instance)
        {
            if (__instance != null) Waterproofing.Register(__instance);
        }

        private static readonly AccessTools.FieldRef<WearNTear, float> RainTimer = SafeAccess.FieldRef<WearNTear, float>("m_rainTimer");

        /// <summary>
        /// Before a piece's wear is worked out: when Waterproofing holds this round of rain back, the
        /// rain clock starts again now, so the round passes without wear.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(WearNTear), "UpdateWear")]
        private static void HoldTheRain(WearNTear __instance, float time)
        {
            if (__instance == null || RainTimer == null) return;
            if (Waterproofing.HoldRain(__instance, time, RainTimer(__instance))) RainTimer(__instance) = time;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Hud), nameof(Hud.UpdateCrosshair))]
        [HarmonyPriority(Priority.Low)]
        private static void WaterproofHoverText(Hud __instance, Player player)
        {
            if (__instance == null || __instance.m_hoverName == null) return;
            string line = Waterproofing.HoverLine(player);
            if (string.IsNullOrEmpty(line)) return;
            string current = __instance.m_hoverName.text;
            // The line is appended after any earlier text; with none, it stands alone.
            __instance.m_hoverName.text = string.IsNullOrEmpty(current) ? line : current + "\n" + line;
        }
    }
}
