using System.Globalization;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// Angurvadall's inward fire. Kills warm the blade, it cools again after a while without them, and
    /// sleeping puts the wielded light out until it rekindles. Its level builds on the blade's growth.
    /// </summary>
    internal sealed class Awakening
    {
        /// <summary>
        /// Tuning: rune count, heat per kill, idle time before cooling, cooling rate, rekindle time,
        /// and the colours of the glow.
        /// </summary>
        internal int Runes = 8;
        internal float Kill = 0.08f;
        internal float Idle = 20f;
        internal float Cool = 0.02f;
        internal float Rekindle = 24f;
        internal float Lift = 0.03f;
        internal Color Halo = new Color(1f, 0.45f, 0.12f, 1f);
        internal Color[] Ramp = (Color[])AngurvadallLooks.DefaultRamp.Clone();

        private float _heat;
        private float _fedAt;
        /// <summary>
        /// -1000 makes the blade count as fully rekindled from the start, since the elapsed time
        /// far exceeds Rekindle.
        /// </summary>
        private float _quenchedAt = -1000f;
        private float _sent = -1f;
        private float _sentAt;

        internal float Heat { get { return _heat; } }

        /// <summary>
        /// Starts the blade cold: the heat is cleared and the surfaces under its "attach" child (or the
        /// whole prefab) are darkened. Returns a note on what was done.
        /// </summary>
        internal string Forge(GameObject prefab, Legend legend)
        {
            _heat = 0f;
            _quenchedAt = -1000f;
            Transform attach = prefab != null ? prefab.transform.Find("attach") : null;
            int dark = LegendLit.Darken(attach != null ? attach.gameObject : prefab);
            return ", with " + Runes.ToString(CultureInfo.InvariantCulture) + " runes that stay dark until blood and whetting light them ("
                + dark.ToString(CultureInfo.InvariantCulture) + " surfaces start cold)";
        }

        /// <summary>Clears the heat and the quench clock.</summary>
        internal void Forget()
        {
            _heat = 0f;
            _quenchedAt = -1000f;
        }

        private static bool Held(ItemDrop.ItemData item)
        {
            Player player = Player.m_localPlayer;
            return item != null && player != null && player.GetCurrentWeapon() == item;
        }

        /// <summary>
        /// How much of the blade is burning. Stowed, it is the blade's growth alone. Drawn, the growth
        /// is scaled by how far it has rekindled since it was last spent, and the heat is added on top.
        /// </summary>
        internal float Level(ItemDrop.ItemData item)
        {
            float grown = LegendGrowth.Grown(item);
            if (!Held(item)) { return grown; }
            // 12 s after a spend with Rekindle 24, drawn is 0.5 and squares to 0.25, so a growth
            // of 0.8 gives 0.2 plus the heat.
            float drawn = Mathf.Clamp01((Time.time - _quenchedAt) / Mathf.Max(1f, Rekindle));
            return Mathf.Clamp01(grown * drawn * drawn + _heat);
        }

        internal int Lit(ItemDrop.ItemData item)
        {
            // The 0.001 keeps float round-off from dropping a rune. For example, a level of 0.5
            // with 8 runes lights 4.
            return Mathf.Clamp(Mathf.FloorToInt(Level(item) * Runes + 0.001f), 0, Runes);
        }

        internal void Warm(float by)
        {
            if (by <= 0f) { return; }
            // The heat never goes above 1.
            _heat = Mathf.Clamp01(_heat + by);
            _fedAt = Time.time;
        }

        internal void Killed()
        {
            Warm(Kill);
        }

        /// <summary>
        /// Slept, or a world loaded: the heat is gone and the rekindle clock starts again.
        /// </summary>
        internal void Spend()
        {
            _heat = 0f;
            _quenchedAt = Time.time;
        }

        internal void Tick(Player player, ItemDrop.ItemData item)
        {
            // Cooling starts only after Idle seconds without a kill. At a Cool of 0.02, a full
            // heat of 1 takes 50 s to reach 0.
            if (_heat > 0f && Time.time - _fedAt > Mathf.Max(1f, Idle))
            {
                _heat = Mathf.Max(0f, _heat - Mathf.Max(0f, Cool) * Time.deltaTime);
            }
            // Published under this kind's own key.
            LegendLit.Publish(player, "MP_angurvadall_awake", Level(item), ref _sent, ref _sentAt);
        }

        /// <summary>
        /// How many runes are lit, and the blade's current and full element strength.
        /// </summary>
        internal string Describe(ItemDrop.ItemData item, Legend legend)
        {
            float cap = legend != null ? legend.Tier.Element : 0f;
            return Loc.T("legend_power_angurvadall_awake",
                Lit(item).ToString(CultureInfo.InvariantCulture),
                Runes.ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(cap * Level(item)).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(cap).ToString(CultureInfo.InvariantCulture));
        }
    }
}
