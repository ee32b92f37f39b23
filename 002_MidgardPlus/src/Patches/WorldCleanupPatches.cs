using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Patches
{
    /// <summary>
    /// World clean-up. Each guard only intervenes in a case that would
    /// otherwise throw:
    ///
    ///  - TimedDestruction: when its network view is no longer valid, the
    ///    local object is destroyed directly;
    ///  - ResetZDO: a view with no world entry is skipped;
    ///  - RemoveObjects: entries whose view or world entry has gone are
    ///    dropped from the scene's table before the pass runs.
    /// </summary>
    [HarmonyPatch]
    internal static class WorldCleanupPatches
    {
        private static readonly AccessTools.FieldRef<TimedDestruction, ZNetView> TimerView =
            AccessTools.FieldRefAccess<TimedDestruction, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> Instances =
            AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances");
        private static readonly List<ZDO> Stale = new List<ZDO>();
        /// <summary>
        /// The warning is logged once per session; later clean-ups are silent.
        /// </summary>
        private static bool _toldStale;

        [HarmonyPrefix]
        [HarmonyPatch(typeof(TimedDestruction), "DestroyNow")]
        private static bool FadeLocalCopies(TimedDestruction __instance)
        {
            try
            {
                ZNetView view = TimerView(__instance);
                if (view != null && !view.IsValid())
                {
                    Object.Destroy(__instance.gameObject);
                    return false;
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogDebug("Cleanup: a timed effect could not be checked: " + ex.Message);
            }
            return true;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZNetView), nameof(ZNetView.ResetZDO))]
        private static bool NothingToReset(ZNetView __instance)
        {
            // Skips the reset only when the view has no world entry; a null instance still runs
            // the game's method.
            return __instance == null || __instance.GetZDO() != null;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.RemoveObjects))]
        private static void DropBrokenEntries(ZNetScene __instance)
        {
            // Guarded as a whole: this runs before every object removal in the
            // game, so nothing outside it may be able to throw out of the pass.
            try
            {
                Dictionary<ZDO, ZNetView> instances = Instances(__instance);
                if (instances == null) return;

                // Keys are collected first because the dictionary cannot be changed while it is
                // iterated.
                Stale.Clear();
                foreach (KeyValuePair<ZDO, ZNetView> entry in instances)
                {
                    if (entry.Value == null || entry.Value.GetZDO() == null)
                        Stale.Add(entry.Key);
                }
                if (Stale.Count == 0) return;

                foreach (ZDO key in Stale)
                {
                    ZNetView view = instances[key];
                    instances.Remove(key);
                    if (view != null) Object.Destroy(view.gameObject);
                }
                if (!_toldStale)
                {
                    _toldStale = true;
                    Plugin.Log.LogWarning("Cleanup: " + Stale.Count +
                        " object(s) had lost their world entry and were blocking everything nearby from loading, so they were cleared.");
                }
                // Cleared after the count is logged, so the list holds nothing between passes.
                Stale.Clear();
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogDebug("Cleanup: the scene check hit a problem: " + ex.Message);
            }
        }
    }
}
