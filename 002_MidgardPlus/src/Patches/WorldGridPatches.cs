using HarmonyLib;
using UnityEngine;
using MidgardPlus.Content;

namespace MidgardPlus.Patches
{
    /// <summary>
    /// The world grid's standing part: after the game has set the ghost's pose
    /// for the frame, the snap points and then the grid adjust it.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
    internal static class WorldGridPatches
    {
        [HarmonyPostfix]
        private static void SnapToTheGrid(Player __instance)
        {
            // Sign and target snap points go first, then the grid.
            SignSnapPoints.AfterGhost(__instance);
            TargetSnapPoints.AfterGhost(__instance);
            WorldGrid.AfterGhost(__instance);
        }
    }
}
