using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// "Lighter graphics snow": how many flakes a snowstorm draws on this screen. Keep leaves the game's, Less draws half,
    /// Least a fifth, and Preset thins them like Less only while Lighter graphics runs on low end.
    /// </summary>
    [HarmonyPatch]
    internal static partial class HearthSnow
    {
        public static ConfigEntry<string> Snow;

        /// <summary>Each snow system's own rate, before any thinning.</summary>
        private static readonly Dictionary<ParticleSystem, float> GameRates = new Dictionary<ParticleSystem, float>();

        private static float Share()
        {
            switch (Snow != null ? Snow.Value : "Keep")
            {
                case "Less": return 0.5f;
                case "Least": return 0.2f;
                case "Preset": return LowSpec.Lighter ? 0.5f : 1f;
                default: return 1f;
            }
        }

        [HarmonyPrefix, HarmonyPatch(typeof(EnvMan), "SetEnv")]
        private static void Thin(EnvSetup env)
        {
            if (env == null || env.m_psystems == null || env.m_name.IndexOf("Snow", System.StringComparison.OrdinalIgnoreCase) < 0) return;
            float share = Share();
            foreach (GameObject system in env.m_psystems)
            {
                foreach (ParticleSystem flakes in system != null ? system.GetComponentsInChildren<ParticleSystem>(true) : new ParticleSystem[0])
                {
                    if (!GameRates.TryGetValue(flakes, out float rate)) GameRates[flakes] = rate = flakes.emission.rateOverTimeMultiplier;
                    flakes.emission.rateOverTimeMultiplier = rate * share;
                }
            }
        }
    }
}
