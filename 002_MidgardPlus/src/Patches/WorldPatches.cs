using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Patches
{
    /// <summary>Makes the length of the in-game day and the world's save interval settings.</summary>
    [HarmonyPatch]
    internal static class WorldPatches
    {
        private static long _vanillaDayLength;
        private static long _applied;
        private static float _vanillaSaveInterval = -1f;
        private static float _appliedSaveInterval = -1f;

        internal static void Init()
        {
            // Settings changes reapply both the day length and the save interval, so Apply must
            // stay cheap when nothing changed.
            ConfigSync.Changed += Apply;
        }

        /// <summary>Remembers the game's day length and applies the setting.</summary>
        [HarmonyPostfix, HarmonyPatch(typeof(EnvMan), "Awake")]
        private static void SetDayLength(EnvMan __instance)
        {
            // Read before Apply writes it, so this holds the game's value for this EnvMan and a
            // setting of 0 can restore it.
            _vanillaDayLength = __instance.m_dayLengthSec;
            // A fresh EnvMan always gets the setting applied again.
            _applied = 0;
            Apply();
        }

        /// <summary>And the world's save interval.</summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Game), "Awake")]
        private static void SetSaveInterval()
        {
            // Only the first Game.Awake is captured: m_saveInterval is static, so later ones would
            // read back the value this class wrote.
            if (_vanillaSaveInterval < 0f) _vanillaSaveInterval = Game.m_saveInterval;
            // Reset so the next apply always writes and logs, even when the value is unchanged.
            _appliedSaveInterval = -1f;
            ApplySaveInterval();
        }

        internal static void Apply()
        {
            ApplySaveInterval();

            EnvMan env = EnvMan.instance;
            if (env == null || Plugin.DayLengthSeconds == null) return;

            int seconds = Plugin.DayLengthSeconds.Value;
            // 0 is "the game's own"; if EnvMan.Awake has not been seen, fall back to 1800 seconds.
            long length = seconds > 0 ? seconds : _vanillaDayLength > 0 ? _vanillaDayLength : 1800;
            // Both checks are needed: the game could reset m_dayLengthSec, and a stale _applied
            // alone would skip the write.
            if (env.m_dayLengthSec == length && _applied == length) return;
            env.m_dayLengthSec = length;
            _applied = length;

            Plugin.Log.LogInfo("Day length set to " + length + "s" + (seconds > 0 ? "." : " (the game's own)."));
        }

        /// <summary>The world's save interval: 30 minutes keeps the game's own value,
        /// anything else is the chosen number of minutes.</summary>
        private static void ApplySaveInterval()
        {
            // Does nothing until Game.Awake has captured the game's value, so 30 minutes never
            // maps to a -1 interval.
            if (_vanillaSaveInterval < 0f || Plugin.WorldSaveIntervalMinutes == null) return;

            int minutes = Plugin.WorldSaveIntervalMinutes.Value;
            // 30 minutes means the game's own value, whatever it is; 45 minutes gives 2700
            // seconds.
            float seconds = minutes == 30 ? _vanillaSaveInterval : minutes * 60f;
            if (Game.m_saveInterval == seconds && _appliedSaveInterval == seconds) return;

            Game.m_saveInterval = seconds;
            _appliedSaveInterval = seconds;
            Plugin.Log.LogInfo("World save interval set to " + seconds + "s" + (minutes == 30 ? " (the game's own)." : "."));
        }
    }
}
