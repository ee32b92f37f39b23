using BepInEx.Configuration;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>The legendaries' own sounds on this computer: "Legendary sound volume" and "Soften high pitched legendary sounds".</summary>
    internal static partial class LegendSound
    {
        internal static ConfigEntry<float> Volume;
        internal static ConfigEntry<bool> Soften;

        private const float SoftPitch = 0.85f;

        /// <summary>Tunes the sounds among what an effect list made.</summary>
        public static void Tune(GameObject[] made)
        {
            if (made == null)
            {
                return;
            }
            float volume = Volume != null ? Mathf.Clamp(Volume.Value, 0f, 200f) / 100f : 1f;
            bool soften = Soften != null && Soften.Value;
            foreach (GameObject one in made)
            {
                if (one == null)
                {
                    continue;
                }
                foreach (AudioSource source in one.GetComponentsInChildren<AudioSource>(true))
                {
                    source.volume *= volume;
                    if (soften && source.pitch > 1f)
                    {
                        source.pitch = Mathf.Max(1f, source.pitch * SoftPitch);
                    }
                }
            }
        }
    }
}
