using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using MidgardPlus.Content;

namespace MidgardPlus.Patches {
    /// <summary>
    /// Square ground tools. The hoe and the cultivator test the distance of
    /// each terrain sample to the stroke's center, which rounds the corners
    /// off, and the marker is drawn with CircleProjector. The stroke asks a
    /// square test instead, and the marker is squared to match.
    /// </summary>
    [HarmonyPatch]
    internal static class GroundToolPatches {
        /// <summary>A changed square setting reshapes the tools at once.</summary>
        internal static void Init() => ConfigSync.Changed += GroundTools.ApplySquare;

        /// <summary>
        /// Adds the Reset ground operation to the game's terrain tools, both
        /// when the ObjectDB wakes and after it copies another one.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static void KnowResetGround(ObjectDB __instance) => AddSafely(__instance);

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        private static void KnowResetGroundAfterCopy(ObjectDB __instance) => AddSafely(__instance);

        /// <summary>
        /// A failure here is logged and swallowed so the ObjectDB keeps loading for the game and
        /// for other mods.
        /// </summary>
        private static void AddSafely(ObjectDB db) {
            try {
                GroundTools.AddToObjectDB(db);
                // The tools are in the database now, so their shape can follow the square setting.
                GroundTools.ApplySquare();
            } catch (System.Exception ex) {
                Plugin.Log.LogError("Could not add Reset ground to the game's terrain tools, so it is off this session. " +
                    "Other mods still load. " + ex);
            }
        }

        /// <summary>
        /// Square the circle the game draws so the marker matches what the
        /// tool does.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(CircleProjector), "Update")]
        private static void SquareMarker(CircleProjector __instance) =>
            GroundTools.SquareTheMarker(__instance);

        /// <summary>
        /// Runs before the operation sets itself up in Awake, so the tool's settings are in their
        /// changed form by then.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(TerrainOp), "Awake")]
        private static void LiftOrSink(TerrainOp __instance) => GroundTools.BeforeOperation(__instance);

        /// <summary>
        /// An operation whose smooth power carries the reset marker value is
        /// handled here instead of the game's own operation, bringing the
        /// land back to its base height.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(TerrainComp), "InternalDoOperation")]
        private static bool ResetInstead(TerrainComp __instance, Vector3 pos, TerrainOp.Settings modifier) {
            // The reset operation travels as an ordinary smooth operation whose smooth power holds
            // -777; any other value, or no settings, falls through to the game's own operation.
            if (modifier == null || modifier.m_smoothPower != -777f) return true;
            GroundTools.Reset(__instance, pos, modifier.m_smoothRadius, modifier.m_square);
            // Returning false skips InternalDoOperation, so the game never smooths with the
            // negative power itself.
            return false;
        }

        /// <summary>
        /// Marks the stroke as square for the length of PaintCleared.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(TerrainComp), "PaintCleared")]
        private static void SquarePaintBegin(TerrainOp.Settings settings) {
            // Null settings leave the stroke round, the same as when the setting asks for no
            // square.
            GroundTools.SquareStroke = settings != null && GroundTools.Squared(settings.m_square);
        }

        /// <summary>
        /// A finalizer runs even if PaintCleared throws, so the square flag never leaks into the
        /// next stroke or into unrelated distance tests.
        /// </summary>
        [HarmonyFinalizer]
        [HarmonyPatch(typeof(TerrainComp), "PaintCleared")]
        private static void SquarePaintEnd() => GroundTools.SquareStroke = false;

        /// <summary>
        /// PaintCleared tests distance with Vector2.Distance; swapping that
        /// one call for the square test is all there is to this.
        /// </summary>
        [HarmonyTranspiler]
        [HarmonyPatch(typeof(TerrainComp), "PaintCleared")]
        private static IEnumerable<CodeInstruction> SquarePaintDistance(IEnumerable<CodeInstruction> instructions) =>
            SquareDistance(instructions, "Square ground tools found no distance in TerrainComp.PaintCleared, " +
                "so the hoe and cultivator paint round as the game does.");

        [HarmonyPrefix]
        [HarmonyPatch(typeof(TerrainComp), "SmoothTerrain")]
        private static void SquareSmoothBegin(bool square) {
            // The flag is read by the swapped distance call while SmoothTerrain runs; the
            // finalizer below clears it.
            GroundTools.SquareStroke = GroundTools.Squared(square);
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(TerrainComp), "SmoothTerrain")]
        private static void SquareSmoothEnd() => GroundTools.SquareStroke = false;

        /// <summary>
        /// Levelling and paving smooth the terrain within a round radius
        /// around the center; the same square test replaces that distance.
        /// </summary>
        [HarmonyTranspiler]
        [HarmonyPatch(typeof(TerrainComp), "SmoothTerrain")]
        private static IEnumerable<CodeInstruction> SquareSmoothDistance(IEnumerable<CodeInstruction> instructions) =>
            SquareDistance(instructions, "Square ground tools found no distance in TerrainComp.SmoothTerrain, " +
                "so level ground and paving smooth round as the game does.");

        /// <summary>
        /// Only the first Vector2.Distance call is swapped; the square test must take the same two
        /// Vector2 arguments and return a float, since the stack is left untouched.
        /// </summary>
        private static IEnumerable<CodeInstruction> SquareDistance(IEnumerable<CodeInstruction> instructions, string missing) {
            var distance = AccessTools.Method(typeof(Vector2), nameof(Vector2.Distance),
                new[] { typeof(Vector2), typeof(Vector2) });
            var square = AccessTools.Method(typeof(GroundTools), nameof(GroundTools.StrokeDistance));
            bool swapped = false;
            var code = new List<CodeInstruction>();
            foreach (var instruction in instructions) {
                // If either method cannot be found, nothing is swapped and the game's round test
                // stays in place.
                if (!swapped && distance != null && square != null &&
                    instruction.Calls(distance)) {
                    swapped = true;
                    // The labels and exception blocks of the replaced call move onto the new one,
                    // or branches that jumped to it would lose their target.
                    code.Add(new CodeInstruction(OpCodes.Call, square).WithLabels(instruction.labels).WithBlocks(instruction.blocks));
                } else code.Add(instruction);
            }
            // A game update that drops or renames the call leaves the method unchanged, and this
            // warning is the only sign.
            if (!swapped) Plugin.Log.LogWarning(missing);
            return code;
        }
    }
}
