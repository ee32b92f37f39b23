/*
 * Builds the shipped legendaries in code, with one private factory per item, and Load gathers them
 * into a new list in a fixed order. Each factory fills a Legend object initializer, then adds
 * casts to legend.Casts or named powers to legend.Classes under string keys. Bite and Str turn
 * definition text into an element or a string, and P makes the key/value definitions that
 * LegendLibrary.Attach reads. Only the night sword's factory takes the problems list, which Load
 * hands on from its own caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// The supporter legendaries as they ship: each one's prefab, the game item it is cloned from,
    /// its element, stats, drops and powers. The named powers (crescents, wand forms, the wolf's
    /// breath...) are read from plain key/value definitions through <see cref="LegendLibrary"/>,
    /// each value falling back to its default and held to its range. Only the legendaries the code
    /// names are here.
    /// </summary>
    internal static partial class LegendDefinitions
    {
        /// <summary>The element of a cast: "weapon" (or an unknown word) is the legend's own element.</summary>
        public static HitData.DamageType Bite(string element, HitData.DamageType legendElement)
        {
            // Null becomes an empty string, and the word is trimmed and lower-cased, so " Fire "
            // and "FIRE" both give Fire; null, "weapon" or any unknown word falls to default and
            // returns legendElement.
            switch ((element ?? "").Trim().ToLowerInvariant())
            {
                case "blunt": return HitData.DamageType.Blunt;
                case "slash": return HitData.DamageType.Slash;
                case "pierce": return HitData.DamageType.Pierce;
                case "fire": return HitData.DamageType.Fire;
                case "frost": return HitData.DamageType.Frost;
                case "lightning": return HitData.DamageType.Lightning;
                case "poison": return HitData.DamageType.Poison;
                case "spirit": return HitData.DamageType.Spirit;
                default: return legendElement;
            }
        }

        /// <summary>A text value of a definition, or the default when it is absent or empty.</summary>
        public static string Str(Dictionary<string, object> p, string key, string fallback)
        {
            // The checks run in this order, so a null dictionary or null key never reaches
            // TryGetValue, which throws on a null key; a stored null also gives the fallback.
            if (p == null || key == null || !p.TryGetValue(key, out object raw) || raw == null)
            {
                return fallback;
            }
            // Invariant culture keeps numbers culture-free: the float 2.5f stored by P reads as
            // "2.5", never "2,5", whatever the player's locale.
            string text = Convert.ToString(raw, CultureInfo.InvariantCulture);
            // A value that converts to an empty string counts as absent, so empty text in a
            // definition also yields the fallback.
            return string.IsNullOrEmpty(text) ? fallback : text;
        }

        /// <summary>Every legendary, freshly built with its powers read from its definition.</summary>
        internal static List<Legend> Load(List<string> problems)
        {
            // Every call runs each factory again and so builds new Legend objects; the list keeps
            // the order written here, and problems goes only to the night sword's factory.
            List<Legend> all = new List<Legend>
            {
                UlfrinnsFang(),
                SweatysTalon(),
                NightgodsEdge(problems),
                TrajansHrodvitnir(),
                AnimusSkjoldr(),
                Dainsleif(),
                Angurvadall(),
            };
            return all;
        }

        /// <summary>
        /// Turns alternating key and value arguments into a definition: P("chain", 4, "gap", 2.5f)
        /// gives chain → boxed int 4 and gap → boxed float 2.5.
        /// </summary>
        private static Dictionary<string, object> P(params object[] pairs)
        {
            // Ordinal comparison makes keys case-sensitive, so "Chain" and "chain" are separate
            // entries.
            Dictionary<string, object> p = new Dictionary<string, object>(StringComparer.Ordinal);
            // Stepping by two while i + 1 is still in range drops an odd trailing key that has no
            // value, rather than reading past the end.
            for (int i = 0; i + 1 < pairs.Length; i += 2)
            {
                // Each key slot is cast to string, which throws if it holds anything else; a
                // repeated key keeps its last value, because the indexer overwrites.
                p[(string)pairs[i]] = pairs[i + 1];
            }
            return p;
        }

        // A one-handed sword: a bolt on every swing, a shockwave on the secondary attack.
        private static Legend UlfrinnsFang()
        {
            // Bolt and Wave each set their element to lightning explicitly, matching the legend's
            // own, and both name game prefabs through Source; the wave spends 20 stamina over a
            // radius of 5.
            Legend legend = new Legend
            {
                Id = "ulfrinns_fang",
                Prefab = "MP_Legend_UlfrinnsFang",
                Base = "SwordIron",
                Supporter = "Ulfrinn",
                NameEnglish = "Ulfrinn's Fang",
                Element = HitData.DamageType.Lightning,
                Tier = new LegendTier("Mountain", 65f, 25f, 250f, 20f),
                RepairAt = "forge",
                Drops = new[]
                {
                    new LegendDrop("Fenring", false, 2f),
                    new LegendDrop("TreasureChest_mountaincave", true, 1.5f),
                },
                Bolt = new LegendBolt { Source = "bow_projectile_carapace", Range = 30f, Speed = 60f, Radius = 1.5f, Share = 0.35f, Element = HitData.DamageType.Lightning },
                Wave = new LegendWave { Source = "fx_lightningweapon_hit", Looks = new[] { "vfx_HitSparks" }, Radius = 5f, Stamina = 20f, Share = 0.5f, Spread = 1f, Element = HitData.DamageType.Lightning },
                Grow = new LegendGrow { Kills = 200 },
            };
            // Casts is added to after construction, so Legend must create that list itself; this
            // cast answers the "kill" trigger with Chance 1, Damage 0.25 and Radius 4.
            legend.Casts.Add(new LegendCast { Trigger = "kill", Prefab = "fx_chainlightning_hit", Damage = 0.25f, Radius = 4f, Chance = 1f, TextKey = "legend_cast_kill_burst" });
            return legend;
        }

        // A bow of the plains: its own bolts, a beam every fifth draw, a storm on a full bar.
        private static Legend SweatysTalon()
        {
            // Returned straight from the initializer because this bow adds no casts or powers;
            // Beam reuses the LegendQuiver type with Long and Thin set, and Rain's Height of 24
            // equals LegendRain's default.
            return new Legend
            {
                Id = "sweatys_talon",
                Prefab = "MP_Legend_SweatysTalon",
                Base = "BowFineWood",
                Supporter = "Sweaty",
                NameEnglish = "Sweaty's Talon",
                Element = HitData.DamageType.Lightning,
                Tier = new LegendTier("Plains", 70f, 30f, 200f, 0f),
                RepairAt = "forge",
                Drops = new[]
                {
                    new LegendDrop("GoblinBrute", false, 2f),
                    new LegendDrop("TreasureChest_heath", true, 1f),
                },
                Quiver = new LegendQuiver { Source = "bow_projectile_carapace", Speed = 60f, Radius = 1f, Drop = 0f, Glow = 3f, Tint = new Color(0.4f, 0.75f, 1f, 1f) },
                Beam = new LegendQuiver { Source = "bow_projectile_carapace", Speed = 90f, Radius = 2.5f, Drop = 0f, Glow = 5f, Long = 4f, Thin = 0.25f, Tint = new Color(0.6f, 0.9f, 1f, 1f) },
                Rain = new LegendRain { Chance = 0.08f, Radius = 5f, Height = 24f, Shafts = 6, Spread = 0.4f },
                BeamEvery = 5,
                Grow = new LegendGrow { Kills = 200 },
            };
        }

        // A sword of the night: crescents in a chain of blows, a circle of fire on a turn of form.
        private static Legend NightgodsEdge(List<string> problems)
        {
            // Supporter is not set here, so it keeps Legend's default; Form names a second model
            // and SwordIron and carries its own LegendSlash, larger in each number than the plain
            // Slash (0.55 against 0.4, 34 against 30, 4 against 3, 1.4 against 1.2).
            Legend legend = new Legend
            {
                Id = "nightgods_edge",
                Prefab = "MP_Legend_NightgodsEdge",
                Base = "SwordIron",
                NameEnglish = "Nightgod's Edge",
                Element = HitData.DamageType.Spirit,
                Tier = new LegendTier("Ashlands", 110f, 40f, 300f, 30f),
                RepairAt = "forge",
                Drops = new[] { new LegendDrop("Morgen", false, 3f) },
                Slash = new LegendSlash("bow_projectile_carapace", HitData.DamageType.Spirit, 0.4f, 30f, 3f, 1.2f, new Vector3(0f, 0f, 0f)),
                Form = new LegendForm("MP_LegendModel_NightgodsEdge_Greater", "SwordIron", 1.25f, 1.2f,
                    new LegendSlash("bow_projectile_carapace", HitData.DamageType.Spirit, 0.55f, 34f, 4f, 1.4f, new Vector3(0f, 0f, 0f))),
                Grow = new LegendGrow { Kills = 240 },
            };
            // The FullMoonClass definition is built with P (chain 4, gap 2.5, crescents 8, share
            // 0.35) and passed, with the caller's problems list, to LegendLibrary.Attach; this
            // call follows the initializer because it takes the built legend.
            LegendLibrary.Attach(legend, FullMoonClass.Key, P("chain", 4, "gap", 2.5f, "crescents", 8, "share", 0.35f), problems);
            // Powers live in Classes under string keys; assigning through the indexer replaces any
            // power already stored under "moon_turn".
            legend.Classes["moon_turn"] = new MoonTurn();
            return legend;
        }

        // The wolf's bow: blood for arrows, marked prey, Fenrir's breath and a name in fire.
        private static Legend TrajansHrodvitnir()
        {
            // The bar fills by hit, is full at 10 and releases through LegendBar.HoldKey; the
            // bow's four powers are added below as Classes entries, each with its own settings.
            Legend legend = new Legend
            {
                Id = "trajans_hrodvitnir",
                Prefab = "MP_Legend_TrajansHrodvitnir",
                Base = "BowFineWood",
                Supporter = "Trajan",
                NameEnglish = "Trajan's Hrodvitnir",
                Element = HitData.DamageType.Fire,
                Tier = new LegendTier("Mountain", 60f, 25f, 220f, 0f),
                RepairAt = "forge",
                Drops = new[] { new LegendDrop("Fenring_Cultist", false, 2f) },
                Bar = new LegendBar { Fill = LegendBar.ByHit, Full = 10, Release = LegendBar.HoldKey },
                Grow = new LegendGrow { Kills = 200 },
            };
            legend.Classes["blood_draw"] = new BloodDraw { Ammo = "$ammo_arrows", Cost = 4f };
            // MarkedPrey gets Bonus 0.25, Lasts 12 and Most 6, with a blood look and sound taken
            // from the game's own effect prefabs.
            legend.Classes["marked_prey"] = new MarkedPrey { Bonus = 0.25f, Lasts = 12f, Most = 6, Look = "vfx_BloodHit", Sound = "sfx_weapons_blood_impact" };
            // FenrirBreath takes only prefab names, numbers and colours here; several names repeat
            // (vfx_HitSparks, fx_summon_spirit_spawn, vfx_lightningstaff_fire), so one game effect
            // serves more than one moment.
            legend.Classes["fenrir_breath"] = new FenrirBreath
            {
                Wolf = "Wolf", Look = "vfx_lightningstaff_fire", Rise = "fx_summon_spirit_spawn", Howl = "sfx_staffspiritcaller_cast",
                Start = "vfx_lightningstaff_fire", Blast = "fx_chainlightning_hit", Jet = "vfx_HitSparks", Vanish = "fx_summon_spirit_spawn", End = "vfx_HitSparks",
                Size = 1.6f, Health = 400f, Glow = 3f, Lamp = 6f, Hold = 0.6f, Reach = 9f, Seek = 14f, Lasts = 8f,
                BlastRadius = 5f, BlastShare = 0.6f, Push = 40f, Every = 0.25f, Share = 0.15f,
                Eyes = new Color(1f, 0.45f, 0.1f, 1f), Fur = new Color(0.12f, 0.1f, 0.1f, 1f), Flame = new Color(1f, 0.4f, 0.08f, 1f),
            };
            // FireName shows the Text "HRODVITNIR" in the tint set here; Cooldown 30 and Lasts 20
            // are plain numbers whose units FireName decides.
            legend.Classes["fire_name"] = new FireName
            {
                Look = "vfx_HitSparks", Text = "HRODVITNIR", Sound = "sfx_staffspiritcaller_cast", Tint = new Color(1f, 0.35f, 0.05f, 1f),
                Glow = 3f, Hold = 1.2f, Cooldown = 30f, Ahead = 6f, Lift = 2.5f, Scale = 0.6f, Lasts = 20f, Runes = true,
            };
            return legend;
        }

        // The wolf-eyed shield: a bar filled by blocks, spent on the next block.
        private static Legend AnimusSkjoldr()
        {
            // Model is written Content.AnimusSkjoldr because inside this class the bare name
            // resolves to the factory method of the same name, not to the type; Grow sets Block
            // and needs 160 kills, fewer than the swords' 200.
            Legend legend = new Legend
            {
                Id = "animus_skjoldr",
                Prefab = "MP_Legend_AnimusSkjoldr",
                Base = "ShieldBronzeBuckler",
                Model = Content.AnimusSkjoldr.Model,
                NameEnglish = "Animus Skjoldr",
                Element = HitData.DamageType.Frost,
                Tier = new LegendTier("Swamp", 0f, 0f, 300f, 60f),
                RepairAt = "forge",
                Drops = new[] { new LegendDrop("Draugr_Elite", false, 2f), new LegendDrop("TreasureChest_sunkencrypt", true, 1f) },
                Bar = new LegendBar { Fill = LegendBar.ByBlock, Full = 8, Release = LegendBar.NextBlock },
                Grow = new LegendGrow { Kills = 160, Block = true },
            };
            // No Chance is given, so this parry cast keeps LegendCast's default for it, unlike the
            // sword's kill cast, which sets 1.
            legend.Casts.Add(new LegendCast { Trigger = "parry", Prefab = "fx_lightningweapon_hit", Damage = 0.5f, Radius = 3f, TextKey = "legend_cast_parry_burst" });
            return legend;
        }

        // The blade that leaves a cut that will not close.
        private static Legend Dainsleif()
        {
            Legend legend = new Legend
            {
                Id = "dainsleif",
                Prefab = "MP_Legend_Dainsleif",
                Base = "SwordIron",
                NameEnglish = "Dainsleif",
                Element = HitData.DamageType.Slash,
                Tier = new LegendTier("Mistlands", 95f, 0f, 260f, 25f),
                RepairAt = "forge",
                Drops = new[] { new LegendDrop("SeekerBrute", false, 2f) },
                Grow = new LegendGrow { Kills = 200 },
            };
            // The cut is this legend's only power and is built with no settings, so UnclosingCut's
            // own field values apply.
            legend.Classes["unclosing_cut"] = new UnclosingCut();
            return legend;
        }

        // The runed blade that warms with every kill.
        private static Legend Angurvadall()
        {
            Legend legend = new Legend
            {
                Id = "angurvadall",
                Prefab = "MP_Legend_Angurvadall",
                Base = "SwordIron",
                NameEnglish = "Angurvadall",
                Element = HitData.DamageType.Fire,
                Tier = new LegendTier("Mistlands", 90f, 20f, 260f, 25f),
                RepairAt = "forge",
                Drops = new[] { new LegendDrop("DvergerMageFire", false, 2f) },
                Grow = new LegendGrow { Kills = 200 },
            };
            // Awakening is built with no settings, so its own field values apply; this legend adds
            // no casts.
            legend.Classes["awakening"] = new Awakening();
            return legend;
        }
    }
}
