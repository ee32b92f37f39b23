using System.Globalization;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// The state of one legend's Gates of Death power (the wand's play form), read from its definition by
    /// <see cref="GatesOfDeathClass"/>: hold the draw for <see cref="Hold"/> seconds and a gate opens up to
    /// <see cref="Range"/> ahead, pulling foes within <see cref="Radius"/> for <see cref="Lasts"/> seconds.
    /// </summary>
    internal sealed partial class GatesOfDeath
    {
        public float Hold = 1f;
        public float Radius = 6f;
        public float Range = 30f;
        public float Lasts = 5f;
        public float Gain = 0.25f;
        public float Share = 0.8f;
        public float Speed = 40f;
        public float Push = 60f;
        public float Stamina = 25f;
        public float Cooldown = 12f;
        public string Source = "bow_projectile_carapace";
        public string Gate = "fx_summon_spirit_spawn";
        public string Charge = "vfx_lightningstaff_fire";
        public string Burst = "fx_chainlightning_hit";
        public string Sound = "sfx_staffspiritcaller_cast";
        public GameObject Made;

        /// <summary>Builds the gate's shot from <see cref="Source"/> in the legend's colour; the clause for the forge log.</summary>
        public string Forge(Legend legend)
        {
            Made = LegendKit.Clone(legend.Prefab + "_Gate", Source, legend.HaloColour, 3f, 3f);
            if (Made == null)
            {
                return "";
            }
            return ", and a gate of death " + Mathf.RoundToInt(Range).ToString(CultureInfo.InvariantCulture) + " m out on a held draw";
        }

        public string Describe(ItemDrop.ItemData item)
        {
            return Loc.T("legend_power_gates_of_death", Hold.ToString("0.#", CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Range * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Radius).ToString(CultureInfo.InvariantCulture),
                Lasts.ToString("0.#", CultureInfo.InvariantCulture),
                Mathf.RoundToInt(LegendKit.Might(item) * Share).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Cooldown).ToString(CultureInfo.InvariantCulture));
        }
    }
}
