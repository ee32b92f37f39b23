using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>The looks of held legendaries, as the growth glow reads them.</summary>
    internal static partial class HeldLooks
    {
        /// <summary>
        /// A part that is a weapon's own glow work (the Skjoldr's eyes, their lamp and rim, which
        /// wake with it on their own), so the growth glow leaves it alone.
        /// </summary>
        public static bool Aura(Transform transform)
        {
            return transform != null && transform.GetComponentInParent<SkjoldrEyes>(true) != null;
        }

        /// <summary>Counts up each time a held look is rebuilt, so a glow scanned before it scans again.</summary>
        public static int Version;
    }
}
