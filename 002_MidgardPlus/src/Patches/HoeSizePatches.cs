using HarmonyLib;
using MidgardPlus.Content;

namespace MidgardPlus.Patches {
    /// <summary>
    /// Lets the hoes and the cultivator reach wider than the game allows. The
    /// mouse wheel reading is handed to HoeSize, the stroke is sized in
    /// TerrainOp.Awake, the size travels with the terrain operation between
    /// peers, and the marker is sized to match.
    /// </summary>
    [HarmonyPatch]
    internal static class HoeSizePatches {
        /// <summary>
        /// Runs after the game reads the wheel, so HoeSize can take the reading before the game
        /// uses it.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZInput), "Internal_GetMouseScrollWheel")]
        private static void KeepTheWheel(ref float __result) => HoeSize.EatWheel(ref __result);

        [HarmonyPrefix]
        [HarmonyPatch(typeof(TerrainOp), "Awake")]
        private static void SizeTheStroke(TerrainOp __instance) => HoeSize.Scale(__instance);

        /// <summary>
        /// Returning false from these skips the game's own send or receive, so the stroke size
        /// rides along in the package; both peers need the same format.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(TerrainComp), "ApplyOperation")]
        private static bool SendTheSize(TerrainComp __instance, TerrainOp modifier) =>
            HoeSize.Send(__instance, modifier);

        [HarmonyPrefix]
        [HarmonyPatch(typeof(TerrainComp), "RPC_ApplyOperation")]
        private static bool ReadTheSize(TerrainComp __instance, ZPackage pkg) => HoeSize.Receive(__instance, pkg);

        /// <summary>
        /// A prefix, so the marker size is set before the game's Update and the squaring postfix
        /// work on it.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(CircleProjector), "Update")]
        private static void SizeTheMarker(CircleProjector __instance) => HoeSize.SizeTheMarker(__instance);
    }
}
