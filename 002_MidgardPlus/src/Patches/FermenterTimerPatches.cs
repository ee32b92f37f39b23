/*
 * Adds a progress bar, a time-left line, or both to a fermenter's hover text while it holds
 * content. Elapsed time comes from the fermenter's stored start time, and the full duration comes
 * from ProductionPatches.FermenterDuration. The FermenterTimerStyle setting picks which lines
 * appear. Nothing is added on a headless instance or where the player lacks access to the ward
 * area.
 */
namespace MidgardPlus.Patches
{
    using System;
    using System.Text;
    using HarmonyLib;
    using UnityEngine;

    [HarmonyPatch]
    internal static class FermenterTimerPatches
    {
        private const int BarCells = 20;

        private static bool ShowTimer => Plugin.FermenterTimer == null || Plugin.FermenterTimer.Value;

        private static string Style => Plugin.FermenterTimerStyle?.Value ?? "Both";

        internal static string Spell(double seconds)
        {
            // Seconds are dropped once there are hours, and a zero seconds part is left off: 3725
            // s reads as 1 h 2 min, and 120 s reads as 2 min.
            long total = (long)Math.Ceiling(Math.Max(0.0, seconds));
            long hours = total / 3600;
            long minutes = (total % 3600) / 60;
            long secs = total % 60;

            if (hours > 0)
            {
                return Loc.Plural("newest_time_h", hours) + " " + Loc.Plural("newest_time_min", minutes);
            }

            if (minutes > 0)
            {
                return secs <= 0 ? Loc.Plural("newest_time_min", minutes) : Loc.Plural("newest_time_min", minutes) + " " + Loc.Plural("newest_time_s", secs);
            }

            return Loc.Plural("newest_time_s", secs);
        }

        internal static string Bar(double done)
        {
            // Clamped to 0..1 and floored: 0.57 gives 11 gold cells, 9 grey cells and "57%".
            double fraction = Math.Min(1.0, Math.Max(0.0, done));
            int filled = (int)Math.Floor(fraction * BarCells);
            StringBuilder bar = new StringBuilder();
            bar.Append("<color=#E8B04B>");
            bar.Append('|', filled);
            bar.Append("</color><color=#6B6B6B>");
            bar.Append('|', BarCells - filled);
            bar.Append("</color> ");
            bar.Append((int)Math.Floor(fraction * 100.0));
            bar.Append('%');
            return bar.ToString();
        }

        [HarmonyPatch(typeof(Fermenter), nameof(Fermenter.GetHoverText))]
        [HarmonyPostfix]
        private static void FermenterTimer(Fermenter __instance, ref string __result)
        {
            if (!ShowTimer || __instance == null || string.IsNullOrEmpty(__result) || ZNet.instance == null || Jotunn.Managers.GUIManager.IsHeadless())
            {
                return;
            }

            ZNetView view = __instance.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || view.GetZDO() == null)
            {
                return;
            }

            ZDO zdo = view.GetZDO();
            int content = zdo.GetInt(ZDOVars.s_content, 0);
            // An empty fermenter gets no timer.
            if (content == 0)
            {
                return;
            }

            long started = zdo.GetLong(ZDOVars.s_startTime, 0L);
            // No timer without a stored start time, or where the player has no access to the ward
            // area.
            if (started <= 0 || !PrivateArea.CheckAccess(__instance.transform.position))
            {
                return;
            }

            double duration = ProductionPatches.FermenterDuration(__instance);
            double elapsed = (ZNet.instance.GetTime() - new DateTime(started)).TotalSeconds;
            double left = duration - elapsed;

            string choice = Style;
            // Any style but "Bar" shows text and any style but "Text" shows the bar, so "Both" or
            // an unknown value shows both.
            bool showText = !string.Equals(choice, "Bar", StringComparison.OrdinalIgnoreCase);
            if (!string.Equals(choice, "Text", StringComparison.OrdinalIgnoreCase))
            {
                // A zero duration shows a full bar.
                __result = __result + "\n" + Bar(duration > 0.0 ? elapsed / duration : 1.0);
            }

            if (showText)
            {
                __result = __result + "\n" + (left > 0.0 ? Loc.T("newest_fermenter_left", Spell(left)) : Loc.T("newest_fermenter_ready"));
            }
        }
    }
}
