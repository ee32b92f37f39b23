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
