using HarmonyLib;

namespace MidgardPlus.Content
{
    /// <summary>
    /// Shapes the hoe's and cultivator's strokes (GroundTools.ApplySquare) once the game's item
    /// database holds the tools, and again whenever the settings change.
    /// </summary>
    [HarmonyPatch]
    internal static class GroundToolsStart
    {
        private static bool _following;

        [HarmonyPostfix, HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
        private static void ShapeTheTools()
        {
            if (!_following)
            {
                _following = true;
                ConfigSync.Changed += GroundTools.ApplySquare;
            }
            GroundTools.ApplySquare();
        }
    }
}
