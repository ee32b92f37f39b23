using System.Collections.Generic;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;

namespace MidgardPlus.Content
{
    /// <summary>
    /// How this machine paces the world data it sends: "Network queue size" is how much may wait for each connection
    /// (the game's 10 KB at 0), and "Network update rate" how often it sends, in percent of the game's twenty times a
    /// second. Only the pacing changes, never what is sent.
    /// </summary>
    [HarmonyPatch]
    internal static partial class NetworkPacing
    {
        public static ConfigEntry<int> QueueKilobytes;
        public static ConfigEntry<int> UpdateRatePercent;

        private const int GameQueue = 10240;
        private const float GameInterval = 0.05f;

        public static int QueueBytes() => QueueKilobytes != null && QueueKilobytes.Value > 0 ? QueueKilobytes.Value * 1024 : GameQueue;

        public static float SendInterval() => UpdateRatePercent != null ? GameInterval * 100f / UpdateRatePercent.Value : GameInterval;

        [HarmonyTranspiler, HarmonyPatch(typeof(ZDOMan), "Update")]
        private static IEnumerable<CodeInstruction> Rate(IEnumerable<CodeInstruction> code) =>
            Swap(code, c => c.opcode == OpCodes.Ldc_R4 && (float)c.operand == GameInterval, nameof(SendInterval));

        [HarmonyTranspiler, HarmonyPatch(typeof(ZDOMan), "SendZDOs")]
        private static IEnumerable<CodeInstruction> Queue(IEnumerable<CodeInstruction> code) =>
            Swap(code, c => c.opcode == OpCodes.Ldc_I4 && (int)c.operand == GameQueue, nameof(QueueBytes));

        /// <summary>Each of the game's constants becomes a call that reads the setting.</summary>
        private static IEnumerable<CodeInstruction> Swap(IEnumerable<CodeInstruction> code, System.Func<CodeInstruction, bool> constant, string reader)
        {
            foreach (CodeInstruction c in code)
            {
                if (constant(c)) yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(NetworkPacing), reader)).MoveLabelsFrom(c);
                else yield return c;
            }
        }
    }
}
