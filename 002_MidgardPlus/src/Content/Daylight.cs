using HarmonyLib;

namespace MidgardPlus.Content
{
    /// <summary>
    /// "Night length percent": how much of each day is night. The game's night is 30 percent of the day, half at
    /// each end; the day's fraction and the morning follow the setting, so sleeping still wakes at dawn. The part has
    /// no seasons, so "Seasons change daylight" changes nothing here.
    /// </summary>
    [HarmonyPatch]
    internal static partial class Daylight
    {
        public static Synced<int> NightPercent;
        public static Synced<bool> SeasonsChangeDaylight;

        /// <summary>The part of the day that is night at each end of it.</summary>
        private static float NightEnd => (NightPercent != null ? NightPercent.Value : 30) / 200f;

        [HarmonyPrefix, HarmonyPatch(typeof(EnvMan), "RescaleDayFraction")]
        private static bool Rescale(float fraction, ref float __result)
        {
            float end = NightEnd;
            if (fraction >= end && fraction <= 1f - end) __result = 0.25f + (fraction - end) / (1f - 2f * end) * 0.5f;
            else __result = fraction < 0.5f ? fraction / end * 0.25f : 0.75f + (fraction - (1f - end)) / end * 0.25f;
            return false;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(EnvMan), nameof(EnvMan.GetMorningStartSec))]
        private static void Morning(EnvMan __instance, int day, ref double __result)
        {
            __result = day * (double)__instance.m_dayLengthSec + __instance.m_dayLengthSec * NightEnd;
        }
    }
}
