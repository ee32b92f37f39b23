using HarmonyLib;

namespace MidgardPlus.Content
{
    /// <summary>
    /// Map hooks for the admin tools: a click the tools take (teleporting) goes no further, a
    /// double-click with the modifier held drops no pin, and the fog is reported whenever it is reset
    /// or loaded.
    /// </summary>
    [HarmonyPatch]
    internal static class AdminMapPatches
    {
        /// <summary>
        /// A click the admin tools handle goes no further; otherwise the game's own click runs.
        /// </summary>
        [HarmonyPatch(typeof(Minimap), "OnMapLeftClick")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.VeryHigh)]
        private static bool TeleportOnClick(Minimap __instance)
        {
            // MapClicked returning true means the tools took the click, and returning false here
            // then stops the game's own click.
            return !AdminTools.MapClicked(__instance);
        }

        /// <summary>
        /// With the teleport modifier held, a double-click does not reach the game's handler.
        /// </summary>
        [HarmonyPatch(typeof(Minimap), "OnMapDblClick")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.VeryHigh)]
        private static bool NoPinOnTeleportClick()
        {
            // This keeps a pin from being dropped where a modifier-click teleports.
            return !AdminTools.MapModifierHeld();
        }

        // Both of these change the explored fog, which the admin tools follow up on.
        [HarmonyPatch(typeof(Minimap), nameof(Minimap.Reset))]
        [HarmonyPostfix]
        private static void FogWasReset() { AdminTools.MapFogTouched(); }

        /// <summary>
        /// SetMapData loads saved fog, so the tools hear of it after a load as well as after a
        /// reset.
        /// </summary>
        [HarmonyPatch(typeof(Minimap), nameof(Minimap.SetMapData))]
        [HarmonyPostfix]
        private static void FogWasLoaded() { AdminTools.MapFogTouched(); }
    }
}
