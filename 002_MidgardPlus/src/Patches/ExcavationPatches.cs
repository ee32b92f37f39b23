namespace MidgardPlus.Patches
{
    using HarmonyLib;
    using MidgardPlus.Content;

    [HarmonyPatch]
    internal static class ExcavationPatches
    {
        // TerrainComp is the hoed, dug or mounded square of the world. It wakes when one appears
        // and again when a saved world loads it, so every square is listened to.
        [HarmonyPatch(typeof(TerrainComp), "Awake")]
        [HarmonyPostfix]
        private static void ListenForExcavation(TerrainComp __instance) => Excavation.Listen(__instance);
    }
}
