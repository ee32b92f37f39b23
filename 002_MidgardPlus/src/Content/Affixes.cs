using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>One trait a creature can be spawned with.</summary>
    internal enum Affix
    {
        /// <summary>
        /// These numbers are stored on the ZDO, so renumbering changes what saved creatures read
        /// back as. None must stay 0, because 0 is stored for a creature that rolled no trait.
        /// </summary>
        None = 0,
        Shielded = 1,
        Enraged = 2,
        Reflective = 3,
        Hardy = 4,
    }

    /// <summary>
    /// The trait a creature was spawned with, kept on its ZDO, and what each trait changes.
    /// </summary>
    internal static class Affixes
    {
        // The ZDO key, hashed once.
        internal const string Key = "MP_Affix";

        /// <summary>
        /// GetStableHashCode gives the same hash on every machine, which string.GetHashCode does
        /// not promise.
        /// </summary>
        private static readonly int KeyHash = Key.GetStableHashCode();

        // One name cache per affix, cleared when the UI language changes.
        private static string _titledLanguage;
        /// <summary>
        /// This is indexed by the Affix value, so its length must stay one more than the highest
        /// affix.
        /// </summary>
        private static readonly Dictionary<string, string>[] Titled = new Dictionary<string, string>[5];

        // The synced settings for creature traits.
        internal static Synced<bool> Enabled;
        internal static Synced<int> Chance;
        internal static Synced<float> Strength;
        internal static Synced<bool> BetterLoot;

        // Each kind has its own weight, each clamped to 0..100; a trait is drawn in proportion to them.
        internal static Synced<int> ShieldedWeight;
        internal static Synced<int> HardyWeight;
        internal static Synced<int> EnragedWeight;
        internal static Synced<int> ReflectiveWeight;

        internal static bool On { get { return Enabled != null && Enabled.Value; } }

        /// <summary>
        /// The one dial the four traits are scaled by, clamped to 0.25..3.
        /// </summary>
        private static float Scale { get { return Strength == null ? 1f : Mathf.Clamp(Strength.Value, 0.25f, 3f); } }

        private static int WeightOf(Synced<int> weight)
        {
            // A setting that is not yet bound counts as full weight.
            return weight == null ? 100 : Mathf.Clamp(weight.Value, 0, 100);
        }

        /// <summary>
        /// Draws a trait from the four weights, or none. A nil dice returns none, as do weights that
        /// add up to nothing.
        /// </summary>
        internal static Affix Pick(System.Random dice)
        {
            if (dice == null) { return Affix.None; }
            int shielded = WeightOf(ShieldedWeight);
            int enraged = WeightOf(EnragedWeight);
            int reflective = WeightOf(ReflectiveWeight);
            int hardy = WeightOf(HardyWeight);
            int total = shielded + enraged + reflective + hardy;
            if (total <= 0) { return Affix.None; }
            // With weights 100, 50, 0 and 50 the total is 200: rolls 0..99 give Shielded, 100..149
            // Enraged and 150..199 Hardy. A zero weight is never picked.
            int roll = dice.Next(0, total);
            if (roll < shielded) { return Affix.Shielded; }
            roll -= shielded;
            if (roll < enraged) { return Affix.Enraged; }
            roll -= enraged;
            if (roll < reflective) { return Affix.Reflective; }
            // Hardy takes whatever range is left, so it needs no comparison.
            return Affix.Hardy;
        }

        /// <summary>
        /// Whether a creature may carry a trait: not players, tamed creatures, companions, or creatures
        /// the factions keep track of.
        /// </summary>
        internal static bool CanCarry(Character who)
        {
            if (who == null || who.IsPlayer() || who.IsTamed()) { return false; }
            if (who.m_group == "MidgardPlusCompanion") { return false; }
            return !Factions.IsCreature(who.GetZDOID());
        }

        /// <summary>
        /// The mark a creature carries. Read from the ZDO on everyone who can see it, so every machine
        /// agrees; rolled once by the owner, seeded from the creature's id, and stored.
        /// </summary>
        internal static Affix Of(Character who)
        {
            if (!On) { return Affix.None; }
            if (who == null) { return Affix.None; }
            ZNetView nview = who.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) { return Affix.None; }
            // -1 means the creature has not been rolled yet. A stored 0 means it rolled no trait,
            // so it is not rolled again.
            int known = nview.GetZDO().GetInt(KeyHash, -1);
            // The clamp makes a stored value outside the enum still map to a known trait.
            if (known >= 0) { return (Affix)Mathf.Clamp(known, 0, (int)Affix.Hardy); }
            // Only the owner rolls; other machines see None until the owner's value reaches their
            // copy of the ZDO.
            if (!nview.IsOwner() || !CanCarry(who)) { return Affix.None; }
            int chance = Chance == null ? 0 : Mathf.Clamp(Chance.Value, 0, 100);
            int rolled = 0;
            if (chance > 0)
            {
                // Seeding from the id means a repeated roll for the same creature gives the same
                // result. The same dice draws both the chance and the pick.
                System.Random dice = new System.Random(who.GetZDOID().GetHashCode());
                // Next(0,100) gives 0..99, so a chance of 30 passes on 30 of the 100 values.
                if (dice.Next(0, 100) < chance)
                {
                    rolled = (int)Pick(dice);
                }
            }
            nview.GetZDO().Set(KeyHash, rolled);
            if (rolled != 0) { Told(); }
            return (Affix)rolled;
        }

        /// <summary>How many creatures were given a trait this session.</summary>
        private static int _seen;

        private static void Told()
        {
            _seen++;
            // Logs the first trait, then every 25th.
            if (_seen == 1 || _seen % 25 == 0)
            {
                Plugin.Log.LogInfo("Creatures with a trait about them: " + _seen.ToString() + " so far this session.");
            }
        }

        /// <summary>
        /// The trait in front of a creature's name, localised and cached per trait and language.
        /// </summary>
        internal static string TitledName(Affix affix, string name)
        {
            int which = (int)affix;
            // None, an out-of-range value or a null name bypasses the cache.
            if (which <= 0 || which >= Titled.Length || name == null) { return NameOf(affix) + " " + name; }
            string language = Loc.Current();
            if (!string.Equals(language, _titledLanguage, System.StringComparison.Ordinal))
            {
                _titledLanguage = language;
                // A change of language clears every table, so no name stays in the old language.
                for (int i = 0; i < Titled.Length; i++) { if (Titled[i] != null) { Titled[i].Clear(); } }
            }
            Dictionary<string, string> table = Titled[which] ?? (Titled[which] = new Dictionary<string, string>(System.StringComparer.Ordinal));
            string built;
            if (table.TryGetValue(name, out built)) { return built; }
            // Each table is cleared whole once it holds more than 256 names, which keeps it
            // bounded.
            if (table.Count > 256) { table.Clear(); }
            built = NameOf(affix) + " " + name;
            table[name] = built;
            return built;
        }

        /// <summary>The trait's word on its own, for anything that wants to say what a creature is.</summary>
        internal static string NameOf(Affix affix)
        {
            if (affix == Affix.None) { return ""; }
            return Loc.T(Names[(int)affix]);
        }

        private static readonly string[] Names =
        {
            "", "affix_shielded", "affix_enraged", "affix_reflective", "affix_hardy",
        };

        /// <summary>A Hardy one carries more health.</summary>
        internal static float HealthFactor(Affix affix)
        {
            if (affix != Affix.Hardy) { return 1f; }
            // At scale 1 this gives 1.6x health; at scale 3 it gives 2.8x.
            return 1f + 0.6f * Scale;
        }

        /// <summary>
        /// What reaches a Shielded one. At least a tenth of a hit still lands.
        /// </summary>
        internal static float TakenFactor(Affix affix)
        {
            if (affix != Affix.Shielded) { return 1f; }
            // At scale 1 a hit keeps 0.65 of its damage. At scale 3 the result would be -0.05, so
            // the clamp raises it to 0.1.
            return Mathf.Clamp(1f - 0.35f * Scale, 0.1f, 1f);
        }

        /// <summary>An Enraged one at half health or less hits harder.</summary>
        internal static float DealtFactor(Affix affix, Character who)
        {
            if (affix != Affix.Enraged) { return 1f; }
            // A zero max health would divide by zero in the next line.
            if (who == null || who.GetMaxHealth() <= 0f) { return 1f; }
            if (who.GetHealth() / who.GetMaxHealth() > 0.5f) { return 1f; }
            return 1f + 0.5f * Scale;
        }

        /// <summary>A Reflective one hands back some of what it takes, as this fraction.</summary>
        internal static float ThornsFactor(Affix affix)
        {
            return affix == Affix.Reflective ? 0.25f * Scale : 0f;
        }

        /// <summary>
        /// The most a Reflective one can hand back to one blow: a fraction of the attacker's own full
        /// health, kept between 2.5% and 30%. Without an attacker's health, 25 is used.
        /// </summary>
        internal static float ThornsCeiling(Character attacker)
        {
            float full = attacker == null ? 0f : attacker.GetMaxHealth();
            if (full <= 0f) { full = 25f; }
            // An attacker with 200 max health at scale 1 gets back at most 20; at scale 0.25 the
            // 2.5% floor gives 5.
            return full * Mathf.Clamp(0.1f * Scale, 0.025f, 0.3f);
        }

        /// <summary>
        /// Logs, the first five times, that a return was held to its ceiling.
        /// </summary>
        private static int _cappedTold;
        internal static void TellCapped(float dealt, float back, float most, float max)
        {
            // After five messages nothing more is logged this session.
            if (_cappedTold >= 5) { return; }
            _cappedTold++;
            Plugin.Log.LogInfo(
                "Creature traits: Reflective would have returned " + back.ToString("0.#", CultureInfo.InvariantCulture)
                + " of a " + dealt.ToString("0.#", CultureInfo.InvariantCulture)
                + " blow to a player with " + max.ToString("0.#", CultureInfo.InvariantCulture) + " max health,"
                + " held to " + most.ToString("0.#", CultureInfo.InvariantCulture));
        }

        /// <summary>The loot a creature with a trait gives up, times this, when better loot is on.</summary>
        internal static float LootFactor(Affix affix)
        {
            if (affix == Affix.None) { return 1f; }
            if (BetterLoot == null || !BetterLoot.Value) { return 1f; }
            // At scale 1 the loot is 1.5x.
            return 1f + 0.5f * Scale;
        }
    }
}
