using System.Globalization;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// The state of one legend's Vidofnir's Fall power (the wand's war form), read from its definition by
    /// <see cref="VidofnirsFallClass"/>: a strike that chains on to <see cref="Chain"/> foes, peeling
    /// <see cref="Peel"/> off at each, with at most <see cref="Most"/> falls alive for <see cref="Life"/> seconds.
    /// </summary>
    internal sealed class VidofnirsFall
    {
        public int Chain = 4;
        public int Peel = 1;
        public float Life = 6f;
        public int Most = 3;
        public string Look = "";
        public string Sound = "";

        /// <summary>The clause for the forge log; looks the game does not have are left out with a warning.</summary>
        public string Forge(Legend legend)
        {
            if (Look.Length > 0 && LegendKit.Prefab(Look) == null)
            {
                Plugin.Log.LogWarning("Supporter legendaries: the game has no " + Look + " for " + legend.Prefab + "'s fall, so it falls unseen.");
                Look = "";
            }
            if (Sound.Length > 0 && LegendKit.Prefab(Sound) == null)
            {
                Sound = "";
            }
            return ", and a fall that chains through " + Chain.ToString(CultureInfo.InvariantCulture) + " foes";
        }

        public string Describe(ItemDrop.ItemData item)
        {
            return Loc.T("legend_power_vidofnirs_fall", Chain.ToString(CultureInfo.InvariantCulture), Peel.ToString(CultureInfo.InvariantCulture),
                Life.ToString("0.#", CultureInfo.InvariantCulture), Most.ToString(CultureInfo.InvariantCulture));
        }
    }
}
