using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;

namespace MidgardPlus.Content
{
    /// <summary>
    /// "Smooth world saves": before a save the game copies the extra data of every object in the world; with this on only
    /// the objects about to be written are copied, so the file is the same and the game is held still for less time.
    /// With Detailed log on, each save logs how long it held the game.
    /// </summary>
    [HarmonyPatch]
    internal static partial class HearthSave
    {
        public static Synced<bool> Smooth;

        private static readonly AccessTools.FieldRef<ZDOMan, List<ZDO>> Written = AccessTools.FieldRefAccess<ZDOMan, List<ZDO>>("m_saveZDOs");
        private static readonly Stopwatch Held = new Stopwatch();
        private static int _copied;

        /// <summary>The objects whose data the save copies: all of them as in the game, or with Smooth on those it writes.</summary>
        public static IEnumerable<ZDO> ToCopy(ZDOMan zdos)
        {
            List<ZDO> copy = Smooth != null && Smooth.Value ? Written(zdos).ToList() : zdos.AllZDOs().ToList();
            _copied = copy.Count;
            return copy;
        }

        [HarmonyTranspiler, HarmonyPatch(typeof(ZDOExtraData), nameof(ZDOExtraData.PrepareSave))]
        private static IEnumerable<CodeInstruction> CopyWritten(IEnumerable<CodeInstruction> code)
        {
            foreach (CodeInstruction c in code)
            {
                if (c.Calls(AccessTools.Method(typeof(ZDOMan), nameof(ZDOMan.AllZDOs)))) yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(HearthSave), nameof(ToCopy))).MoveLabelsFrom(c);
                else yield return c;
            }
        }

        [HarmonyPrefix, HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.PrepareSave))]
        private static void Hold() => Held.Restart();

        [HarmonyPostfix, HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.PrepareSave))]
        private static void Release(ZDOMan __instance)
        {
            Held.Stop();
            Plugin.Detail("The world save held the game for " + Held.Elapsed.TotalMilliseconds.ToString("0.0") + " ms, copying the data of " + _copied + " objects for the " + Written(__instance).Count + " it writes.");
        }
    }
}
