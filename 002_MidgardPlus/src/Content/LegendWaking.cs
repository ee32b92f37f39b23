/*
 * Keeps growing legendaries dormant until they are woken, and gates each of their powers by a
 * stage worked out from how much they have fed. A legendary is woken by a flag written into the
 * item's custom data. That flag is set directly on a boss kill, by command, or by Tick once a boss
 * it struck falls nearby under the right conditions; Struck records those fights. Level turns the
 * flag and the fed count from LegendGrowth into a stage from 0 to 5. Opens, Lets, Mark and the
 * Hush patch compare a power's stage from RoleOf or RoleOfCast against it, to let the power act,
 * grey its tooltip or strip its spawned bolt or wave. Lets reads the local player's held levels
 * once per frame, Wake clears that cache, and with StartDormant off every stage is open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// Marked for Harmony so the postfix Hush below is found as a patch of this class.
    /// </summary>
    [HarmonyPatch]
    internal static class LegendWaking
    {
        /// <summary>
        /// Key in the item's custom data that marks a woken legendary; Flagged tests only that the
        /// key is present, so the stored value is never read.
        /// </summary>
        internal const string Woke = "MP_legend_woke";
        /// <summary>
        /// Stage numbers, used as indices into OpensAt and StageWords and compared as an order: a
        /// power opens when its stage is at most the item's Level.
        /// </summary>
        internal const int Always = 0;
        internal const int Projectile = 1;
        internal const int Secondary = 2;
        internal const int Combo = 3;
        internal const int Area = 4;
        internal const int Special = 5;

        /// <summary>
        /// Growth percent at which each stage opens, indexed by stage; Level compares only against
        /// the Secondary, Combo and Area entries, while the Special entry of 100 is only shown in
        /// text, since Special is reached by feeding the full kill count.
        /// </summary>
        internal static readonly int[] OpensAt = new[] { 0, 0, 25, 50, 75, 100 };
        /// <summary>
        /// Localisation keys for each stage's name, by stage; the Always slot is empty because no
        /// caller here names stage 0.
        /// </summary>
        private static readonly string[] StageWords = new[]
        {
            "", "legend_stage_projectile", "legend_stage_secondary", "legend_stage_combo",
            "legend_stage_area", "legend_stage_special",
        };

        /// <summary>
        /// Tooltip colour for a power whose stage is shut, written by Mark into a rich-text color
        /// tag.
        /// </summary>
        private const string AsleepColour = "#8a8f99";
        /// <summary>
        /// Seconds after the last recorded hit on a boss during which its fight is still
        /// remembered; older fights are dropped and cannot wake anything.
        /// </summary>
        private const float FightFor = 120f;
        /// <summary>
        /// Largest distance, in world units, between the player and the boss's last known position
        /// for its death to wake the item.
        /// </summary>
        private const float FightNear = 64f;
        /// <summary>
        /// Health fraction the boss must have fallen to while fought; a fight where the boss stayed
        /// above half health is not enough.
        /// </summary>
        private const float FightLow = 0.5f;
        /// <summary>
        /// Cap on remembered fights; a new one past it evicts the oldest.
        /// </summary>
        private const int MostFights = 8;
        /// <summary>
        /// Fixed loudness that Loud returns for a dormant legendary.
        /// </summary>
        private const float DormantLoud = 0.25f;
        /// <summary>
        /// Effect and sound names that Flash spawns when a legendary wakes.
        /// </summary>
        private const string WakeLook = "fx_summon_spirit_spawn";
        private const string WakeSound = "sfx_staffspiritcaller_cast";

        /// <summary>
        /// Synced option for whether growing legendaries start dormant; while it is unset, On reads
        /// true, so the dormancy rules apply by default.
        /// </summary>
        internal static Synced<bool> StartDormant;
        internal static bool On => StartDormant == null || StartDormant.Value;

        /// <summary>
        /// Stage each named power needs. Names are matched ordinally, so case must match exactly; a
        /// power absent here falls to Projectile in RoleOf.
        /// </summary>
        private static readonly Dictionary<string, int> Roles =
            new Dictionary<string, int>(StringComparer.Ordinal)
            {
                { "charge_bar", Always }, { "kill_growth", Always }, { "glow_and_element", Always },
                { "storm_passive", Always }, { "form_switch", Always },
                { "arrowless_bolts", Always }, { "returning_throw", Always }, { "throw_carrier", Always }, { "worthy_lift", Always },
                { "twin_blades", Always }, { "twin_throw", Always }, { "raven_pair", Always }, { "bound_blades", Always },
                { "swift_blades", Always }, { "galdr_hands", Always }, { "storm_bar", Always },
                { "norn_spear", Always }, { "norn_greatsword", Always }, { "norn_bow", Always }, { "norn_staff", Always },
                { "norn_jester", Always }, { "skulds_ladle", Always }, { "blood_draw", Always }, { "fire_name", Always },
                { "blood_thirst", Always }, { "awakening", Always }, { "sun_on_the_hilt", Always }, { "ulfhednar_wear", Always },
                { "wolf_sight", Projectile }, { "pack_hide", Projectile },
                { "hunters_stride", Projectile }, { "red_mantle", Projectile },
                { "pack_embers", Secondary }, { "ulfhedinn_fury", Combo },
                { "hugin_munin", Projectile }, { "svalinn_ward", Projectile },
                { "gangleri_road", Projectile }, { "baldrs_light", Projectile },
                { "runatal", Secondary }, { "hlidskjalf", Combo },
                { "hati_gaze", Projectile },
                { "skolls_ember", Projectile }, { "ember_tracks", Projectile },
                { "rime_pelt", Projectile }, { "twin_fangs", Secondary },
                { "sky_swallowed", Combo },
                { "name_in_lights", Always }, { "allfather_look", Always },
                { "allfather_gifts", Always }, { "allfather_thunder", Combo },
                { "sleipnir_charge", Combo }, { "hugins_storm", Combo },
                { "bolt_on_swing", Projectile }, { "night_crescent", Projectile },
                { "channel_beam", Projectile }, { "parry_feathers", Projectile },
                { "raven_feathers", Projectile }, { "gungnir_spark", Projectile },
                { "chain_dart", Projectile }, { "frost_arrows", Projectile },
                { "galdr_bolt", Projectile }, { "aurora_crescent", Projectile },
                { "twin_bolt", Projectile }, { "vans_flow", Projectile },
                { "thunder_slug", Projectile }, { "blood_arc", Projectile },
                { "vein_bolt", Projectile }, { "nine_locks", Projectile },
                { "wayfarers_bolt", Projectile }, { "berserkr_shade", Projectile },
                { "overthrow_bolt", Projectile }, { "heart_seeker", Projectile },
                { "shard_burst", Projectile }, { "unsworn_sprig", Projectile },
                { "mound_call", Projectile }, { "unclosing_cut", Projectile },
                { "rune_spark", Projectile }, { "sparks_off_the_boss", Projectile },
                { "hrungnirs_bane", Projectile }, { "glod_lot", Projectile },
                { "soul_volley", Projectile }, { "norns_wheel", Projectile },
                { "shockwave_secondary", Secondary }, { "raven_scatter", Secondary },
                { "moon_turn", Secondary }, { "wing_beat", Secondary },
                { "shadow_step", Secondary }, { "chain_hook", Secondary },
                { "frost_wolves", Secondary }, { "elivagar_torrent", Secondary },
                { "ghost_pass", Secondary }, { "gagged_jaws", Secondary },
                { "stock_smash", Secondary }, { "bare_the_blade", Secondary },
                { "runecut", Secondary }, { "pole_vault", Secondary },
                { "skofnungs_stone", Secondary }, { "brace_and_crank", Secondary },
                { "regins_cut", Secondary }, { "overtax", Secondary },
                { "barrow_bough", Secondary }, { "grave_spike", Secondary },
                { "hognis_oath", Secondary }, { "whetting", Secondary },
                { "shield_rush", Secondary }, { "thjalfis_stride", Secondary },
                { "egg_lot", Secondary }, { "herfjoturr", Secondary },
                { "soul_chain", Secondary }, { "night_leeches", Secondary },
                { "all_in", Secondary },
                { "wolf_leap", Combo }, { "vein_rupture", Combo },
                { "beam_every_nth", Combo }, { "full_moon", Combo },
                { "hearth_ember", Combo }, { "hall_horn", Combo },
                { "twin_beam", Combo }, { "twin_burst", Combo },
                { "rolling_thunder", Combo }, { "blood_marks", Combo },
                { "knife_flurry", Combo }, { "anvil_strike", Combo },
                { "chain_whip", Combo }, { "hoarfrost", Combo },
                { "rune_flurry", Combo }, { "untouched", Combo },
                { "quick_cadence", Combo },
                { "thviti_anchor", Combo }, { "haglskot", Combo },
                { "three_evils", Combo },
                { "vidofnirs_fall", Combo }, { "nine_worlds", Combo },
                { "twelve_names", Combo }, { "sighting", Combo },
                { "taking_the_heart", Combo }, { "reforge", Combo },
                { "grafting", Combo }, { "the_dead_march", Combo },
                { "wound_ledger", Combo }, { "anguish_stream", Combo },
                { "watch_rotation", Combo }, { "thrudr_palms", Combo },
                { "hlaut_reading", Combo }, { "volvas_weight", Combo },
                { "eirs_chain", Combo }, { "fates_thread", Combo },
                { "marked_prey", Combo }, { "soul_tap", Combo },
                { "blood_debt", Combo }, { "life_slash", Combo },
                { "storm_howl", Area }, { "blood_bloom", Area },
                { "starfall", Area },
                { "eclipse", Area }, { "mead_toast", Area },
                { "echo_spike", Area }, { "storm_nova", Area },
                { "pack_aegis", Area }, { "murder_of_crows", Area },
                { "thunder_answer", Area }, { "storm_call", Area },
                { "chain_reel", Area }, { "blizzard_volley", Area },
                { "ymir_fall", Area }, { "aurora_whirl", Area },
                { "lyngvi_mire", Area }, { "lantern_flare", Area },
                { "dvalins_ransom", Area }, { "sinmaras_chest", Area },
                { "roads_end", Area }, { "mound_wake", Area },
                { "flat_calm", Area }, { "opened", Area },
                { "hondgemot", Area }, { "greenwood", Area },
                { "hanged_mans_words", Area }, { "hjadningavig", Area },
                { "war_weather", Area }, { "painted_ward", Area },
                { "megingjord", Area }, { "steinn_lot", Area },
                { "norn_scythe", Area }, { "norn_maul", Area },
                { "quick_as_thought", Area }, { "dulled_edges", Area },
                { "raise_the_morgen", Area },
                { "sky_rain_on_full_bar", Area },
                { "wild_hunt", Special }, { "red_feast", Special },
                { "eye_beam", Special }, { "thunderclap", Special },
                { "ravens_flight", Special }, { "thunder_wrath", Special },
                { "gleipnir", Special }, { "ice_lance", Special },
                { "ginnungagap", Special }, { "shade_dance", Special },
                { "loose_the_wolf", Special }, { "gjallarskot", Special },
                { "twin_cast", Special }, { "svafrlamis_doom", Special },
                { "gates_of_death", Special }, { "hel_gate_ride", Special },
                { "kraki_hoard", Special }, { "cliff_hail", Special },
                { "fafnirs_blood", Special }, { "wyrm_head", Special },
                { "baldrs_bane", Special }, { "valfodrs_muster", Special },
                { "dains_legacy", Special }, { "fridthjofs_answer", Special },
                { "hall_of_the_slain", Special }, { "bilskirnir", Special },
                { "lot_is_cast", Special }, { "forsetis_judgment", Special },
                { "orlog", Special }, { "blood_ritual", Special },
                { "fenrir_breath", Special }, { "bloodstorm", Special },
            };

        /// <summary>
        /// The stage a power needs before it may speak. A power that is not
        /// listed needs the first stage.
        /// </summary>
        internal static int RoleOf(string power)
        {
            // A null or unlisted name needs Projectile; for example "wild_hunt" gives Special (5),
            // while an unlisted name gives 1.
            return power != null && Roles.TryGetValue(power, out int role) ? role : Projectile;
        }

        /// <summary>
        /// The stage a power needs, by the trigger it fires on. An unknown
        /// trigger needs the first stage.
        /// </summary>
        internal static int RoleOfCast(string trigger)
        {
            // Like RoleOf, the default is Projectile, so a null trigger or an unlisted one still
            // needs the first stage rather than being let through.
            switch (trigger)
            {
                case "swing": return Projectile;
                case "parry":
                case "block":
                case "secondary": return Secondary;
                case "every_nth":
                case "hit": return Combo;
                case "kill": return Area;
                case "full_bar": return Special;
                default: return Projectile;
            }
        }

        /// <summary>
        /// While a forging runs, every power is let through. Counted, because
        /// forgings may overlap.
        /// </summary>
        private static int _forging;

        /// <summary>
        /// Each BeginForge must be paired with an EndForge; while the count is above zero, Lets
        /// passes every power.
        /// </summary>
        internal static void BeginForge() { _forging++; }
        /// <summary>
        /// Clamped at zero so an extra EndForge cannot leave the count negative, which would keep
        /// the next BeginForge from opening the gate.
        /// </summary>
        internal static void EndForge() { _forging = Mathf.Max(0, _forging - 1); }

        /// <summary>
        /// Looks the item's shared data up among the supporter legendaries. A null item, null
        /// shared data or a non-legendary gives a null legend and so a null growth, which callers
        /// treat as an item that does not grow.
        /// </summary>
        private static LegendGrow GrowOf(ItemDrop.ItemData item, out Legend legend)
        {
            legend = item != null && item.m_shared != null ? SupporterLegendaries.Of(item.m_shared) : null;
            return legend?.Grow;
        }

        /// <summary>
        /// Whether the legendary is awake: it has been woken, or has already
        /// fed on kills. With the option off, or for an item that does not
        /// grow, it always is.
        /// </summary>
        internal static bool Awake(ItemDrop.ItemData item)
        {
            // The conditional binds after the ||, so the option off or no growth gives true;
            // otherwise the flag or any fed kill counts as awake.
            return !On || GrowOf(item, out _) == null ? true : Flagged(item) || LegendGrowth.Fed(item) > 0;
        }

        /// <summary>
        /// Callers check GrowOf first, so the item is not null here; a missing custom-data
        /// dictionary reads as not woken.
        /// </summary>
        private static bool Flagged(ItemDrop.ItemData item)
        {
            return item.m_customData != null && item.m_customData.ContainsKey(Woke);
        }

        /// <summary>
        /// How developed the legendary reads as, which is what its powers
        /// answer to: 0 asleep; 1 its projectile; 2 also its secondary;
        /// 3 its combo finishers; 4 its area pulse; 5 its special.
        /// </summary>
        internal static int Level(ItemDrop.ItemData item)
        {
            // By case: the option off or a non-growing item gives the whole kit; unflagged with no
            // kills gives 0; unflagged with kills gives 5; flagged and fed at least grow.Kills
            // gives 5; otherwise the growth fraction picks 1 to 4.
            if (!On) return Special;
            LegendGrow grow = GrowOf(item, out _);
            if (grow == null) return Special;
            int fed = LegendGrowth.Fed(item);
            if (!Flagged(item) && fed <= 0) return Always;// asleep: the base kit only
            if (!Flagged(item)) return Special;
            if (fed >= grow.Kills)
                return Special;// fully grown: the whole kit
            // The small addition lets a fraction that lands a float step below a threshold still
            // reach it. For example, a fraction of 0.6 gives 60.001, which clears 50 but not 75,
            // so the item reads Combo (3); 0.2 gives 20.001 and reads Projectile (1).
            var pct = LegendGrowth.Woken(grow, fed) * 100f + 0.001f;
            return pct >= OpensAt[Area] ? Area : pct >= OpensAt[Combo] ? Combo : pct >= OpensAt[Secondary] ? Secondary : Projectile;
        }

        internal static bool Opens(ItemDrop.ItemData item, int role)
        {
            // Stage 0 powers and a null item are always open; otherwise the power's stage must not
            // exceed Level, so role 3 opens only at level 3 or more.
            return role <= 0 || item == null || role <= Level(item);
        }

        /// <summary>
        /// Whether a legendary's power may speak: always during a forging or
        /// with the option off, otherwise only once the legendary as it is
        /// held has reached the power's stage.
        /// </summary>
        internal static bool Lets(Legend legend, string power)
        {
            // Unlike Opens, this gets no item: the level comes from whichever of the local
            // player's held or flying items carries this same Legend, matched by reference.
            if (_forging > 0 || legend == null || legend.Grow == null || !On) return true;
            int role = RoleOf(power);
            return role <= 0 || role <= HeldLevel(legend);
        }

        /// <summary>
        /// The legendaries in the local player's right hand, left hand and
        /// in flight, with their levels, read once a frame. A legendary not
        /// held reads fully grown.
        /// </summary>
        private static readonly Legend[] HeldLegends = new Legend[3];
        /// <summary>
        /// Slot 0 is the right hand, 1 the left hand and 2 the item in flight; each slot's level
        /// sits beside its legend at the same index.
        /// </summary>
        private static readonly int[] HeldLevels = new int[3];
        /// <summary>
        /// Frame in which the slots were last filled; -1 forces a refill on the next read, which
        /// Wake uses after setting the flag.
        /// </summary>
        private static int _heldFrame = -1;

        private static int HeldLevel(Legend legend)
        {
            // Refills all three slots at most once per frame, so every power check in that frame
            // shares one reading of the held items.
            if (_heldFrame != Time.frameCount)
            {
                _heldFrame = Time.frameCount;
                var player = Player.m_localPlayer;
                Remember(0, player != null ? player.RightItem : null);
                Remember(1, player != null ? player.LeftItem : null);
                Remember(2, player != null ? ReturningThrow.Flying(player) : null);
            }
            // The first matching slot wins, so if two slots hold the same Legend, the lower slot's
            // level is used.
            for (int i = 0; i < HeldLegends.Length; i++)
                if (ReferenceEquals(HeldLegends[i], legend)) return HeldLevels[i];
            // A legend that is neither held nor in flight reads as Special, so its powers are
            // never gated from here.
            return Special;
        }

        private static void Remember(int slot, ItemDrop.ItemData item)
        {
            // An empty slot or a non-legendary stores a null legend with level Special; such a
            // slot never matters, since Lets returns early for a null legend.
            Legend legend = item != null && item.m_shared != null ? SupporterLegendaries.Of(item.m_shared) : null;
            HeldLegends[slot] = legend;
            HeldLevels[slot] = legend == null ? Special : Level(item);
        }

        /// <summary>
        /// The loudness of the cue while the player holds the item: a dormant
        /// legendary stays at a fixed low level. Other items pass through
        /// unchanged.
        /// </summary>
        internal static float Loud(ItemDrop.ItemData item, float grown)
        {
            // Awake is true for any item that does not grow, and with the option off, so only a
            // dormant growing legendary is forced to the quiet level.
            return Awake(item) ? grown : DormantLoud;
        }

        /// <summary>
        /// The legendary's line in the status panel: how grown it is, and at
        /// what growth each further stage opens.
        /// </summary>
        internal static string Line(ItemDrop.ItemData item, Legend legend)
        {
            // Three forms. With the option off, it shows only the growth percent and kill count. A
            // dormant item names Projectile as what waking gives and lists the later thresholds.
            // An awake item names its next stage and that stage's threshold, then any stages after
            // it.
            int fed = LegendGrowth.Fed(item);
            string ripe = LegendGrowth.Ripe(legend, fed).ToString(CultureInfo.InvariantCulture);
            if (!On) return Loc.T("legend_grown_line", ripe + "%", fed.ToString(CultureInfo.InvariantCulture));
            if (!Awake(item))
                return Loc.T("legend_dormant_line") + "\n" + Loc.T("legend_dormant_stages", Loc.T(StageWords[Projectile]), StagesFrom(Secondary));
            int level = Level(item);
            if (level >= Special) return Loc.T("legend_awake_whole", fed.ToString(CultureInfo.InvariantCulture));
            // For example, at level 2 the next stage is Combo at 50, and the follow-on line lists
            // Area at 75 and Special at 100. At level 4 only Special is next, so no follow-on line
            // is added. At level 5 the whole-kit line replaces both.
            int next = level + 1;
            var line = Loc.T("legend_awake_line", ripe, fed.ToString(CultureInfo.InvariantCulture), Loc.T(StageWords[next]), OpensAt[next].ToString(CultureInfo.InvariantCulture));
            return next < Special ? line + "\n" + Loc.T("legend_awake_after", StagesFrom(next + 1)) : line;
        }

        private static string StagesFrom(int first)
        {
            var stages = new List<string>();
            // Starts no lower than Projectile so the empty stage 0 word is never shown; a first
            // stage past Special yields an empty list and so an empty string.
            for (int role = Mathf.Max(first, Projectile); role <= Special; role++)
                stages.Add(Loc.T("legend_stage_at", Loc.T(StageWords[role]), OpensAt[role].ToString(CultureInfo.InvariantCulture)));
            return string.Join(", ", stages.ToArray());
        }

        /// <summary>
        /// A tooltip line of a power whose stage has not opened: greyed out,
        /// with a note of what the power is waiting for.
        /// </summary>
        internal static string Mark(string line, ItemDrop.ItemData item, int role)
        {
            // An empty line, a null item or an open stage comes back unchanged.
            if (string.IsNullOrEmpty(line) || item == null || Opens(item, role)) return line;
            // An awake item gets the growth percent its stage needs, with the role clamped into
            // the array's range; a dormant one gets the dormant note instead of a number.
            var wanted = Awake(item)
                ? Loc.T("legend_power_asleep", OpensAt[Mathf.Clamp(role, Always, Special)].ToString(CultureInfo.InvariantCulture))
                : Loc.T("legend_power_dormant");
            // Each line is wrapped in its own colour tag so the grey survives line breaks; an
            // empty line stays empty, and if the last line is empty the note is not appended.
            var lines = line.Split('\n');
            var marked = new System.Text.StringBuilder(line.Length + wanted.Length + 40);
            for (int i = 0; i < lines.Length; i++)
            {
                if (i > 0) marked.Append('\n');
                if (lines[i].Length == 0) continue;// a blank line keeps its shape
                marked.Append("<color=").Append(AsleepColour).Append('>').Append(lines[i]);
                if (i == lines.Length - 1) marked.Append(' ').Append(wanted);
                marked.Append("</color>");
            }
            return marked.ToString();
        }

        /// <summary>
        /// Why a finisher is not yet available: the legendary is dormant, or
        /// still needs more kills.
        /// </summary>
        internal static string FinisherWhy(ItemDrop.ItemData item)
        {
            // With the option on and the item dormant, the reason is dormancy; otherwise it gives
            // the count from LegendGrowth.FinisherLeft.
            return On && !Awake(item)
                ? Loc.T("legend_finisher_dormant")
                : Loc.T("legend_finisher_unearned", LegendGrowth.FinisherLeft(item));
        }

        /// <summary>
        /// Tells the player when a legendary has grown into a later stage.
        /// </summary>
        internal static void Grew(Player player, ItemDrop.ItemData item, int wasLevel)
        {
            // The level now is compared with wasLevel, so nothing is said unless the stage rose;
            // reaching only Projectile is not announced, and reaching Special is shown top-left
            // instead of in the centre.
            if (player == null || item == null || !On) return;
            int now = Level(item);
            if (now <= wasLevel || now <= Projectile) return;
            Legend legend = SupporterLegendaries.Of(item.m_shared);
            // Falls back to the item's raw shared name when no legend is found.
            var who = legend != null ? SupporterLegendaries.NameOf(legend) : item.m_shared.m_name;
            player.Message(now >= Special ? MessageHud.MessageType.TopLeft : MessageHud.MessageType.Center, Loc.T("legend_stage_woke", who, Loc.T(StageWords[now])));
            Plugin.Detail("Supporter legendaries: " + (legend != null ? legend.Prefab : "a legendary") + " grew into stage " + now + ".");
        }

        /// <summary>
        /// Boss fights of dormant legendaries, oldest first; Struck adds and refreshes them, and
        /// Tick resolves them.
        /// </summary>
        private static readonly List<Fight> Fights = new List<Fight>(MostFights);

        /// <summary>
        /// A dormant legendary struck a boss: the fight is remembered, so
        /// that the boss falling nearby may wake it.
        /// </summary>
        internal static void Struck(Player player, ItemDrop.ItemData item, Character boss)
        {
            // Only a boss struck by a growing legendary that is still dormant is recorded, and
            // only with the option on.
            if (!On || player == null || item == null || boss == null || !boss.IsBoss()
                || GrowOf(item, out _) == null || Awake(item)) return;
            Fight fight = null;
            // One fight per boss and item pair, with the item matched by reference, so repeated
            // hits refresh the same entry.
            foreach (Fight f in Fights) if (f.Boss == boss && ReferenceEquals(f.Item, item)) { fight = f; break; }
            if (fight == null)
            {
                // At the cap, the oldest fight at index 0 makes room, and its boss can no longer
                // wake that item by this route.
                if (Fights.Count >= MostFights) Fights.RemoveAt(0);
                Fights.Add(fight = new Fight { Boss = boss, Item = item });
                Plugin.Detail("Supporter legendaries: a dormant legendary tasted " + boss.m_name + " and waits for it to fall.");
            }
            // Each hit refreshes the time, the last known position and the lowest health fraction;
            // Low only ever falls.
            fight.Last = Time.time;
            fight.At = boss.transform.position;
            fight.Low = Mathf.Min(fight.Low, boss.GetHealthPercentage());
        }

        /// <summary>
        /// Low starts at 1, a full health fraction, and is lowered by both Struck and Tick; At is
        /// kept so that a boss whose object is gone still has a place to measure from.
        /// </summary>
        private sealed class Fight
        {
            internal Character Boss;
            internal ItemDrop.ItemData Item;
            internal float Last;
            internal Vector3 At;
            internal float Low = 1f;
        }

        internal static void Slain(Player player, ItemDrop.ItemData item, Character victim)
        {
            // A boss killed with the item wakes it directly, without Tick's checks on time,
            // distance or health; a non-boss victim does nothing.
            if (On && victim != null && victim.IsBoss()) Wake(player, item);
        }

        // A remembered fight wakes its legendary once the boss is dead, if
        // the fight was recent, the boss was brought low, the player is near
        // where it fell, and the item is still carried.
        internal static void Tick()
        {
            // Walks backwards because entries are removed while looping.
            if (Fights.Count == 0) return;
            Player player = Player.m_localPlayer;
            for (int i = Fights.Count - 1; i >= 0; i--)
            {
                Fight fight = Fights[i];
                // A destroyed boss compares equal to null through Unity's object equality and
                // counts as finished; a live one first refreshes its position and lowest health.
                bool done = fight.Boss == null;
                if (!done)
                {
                    fight.At = fight.Boss.transform.position;
                    fight.Low = Mathf.Min(fight.Low, fight.Boss.GetHealthPercentage());
                    done = fight.Boss.GetHealth() <= 0f || fight.Boss.IsDead();
                }
                if (!done)
                {
                    // An unfinished fight is forgotten once FightFor seconds pass without a hit.
                    if (Time.time - fight.Last > FightFor) Fights.RemoveAt(i);
                    continue;
                }
                // A finished fight is removed whatever follows, so each fight gets at most one
                // chance to wake its item.
                Fights.RemoveAt(i);
                // For example, a boss last hit 30 seconds ago, brought to 0.4 health and dying 40
                // units away wakes the item; at 0.6 health, or 70 units away, it does not.
                if (player == null || Time.time - fight.Last > FightFor || fight.Low > FightLow || Vector3.Distance(player.transform.position, fight.At) > FightNear) continue;
                Inventory inventory = player.GetInventory();
                // The item must still be in the local player's inventory; a missing inventory
                // skips the wake.
                if (inventory != null && inventory.ContainsItem(fight.Item)) Wake(player, fight.Item);
            }
        }

        /// <summary>
        /// Wakes the legendary for good. Returns whether this woke it; the
        /// local player who owns it is told and shown.
        /// </summary>
        internal static bool Wake(Player player, ItemDrop.ItemData item)
        {
            // Needs a custom-data dictionary to hold the flag and an item that grows; if either is
            // missing, it returns false without changes.
            if (item == null || item.m_customData == null) return false;
            if (GrowOf(item, out Legend legend) == null) return false;
            bool was = Awake(item);
            // The flag is written even when the item already counts as awake by having fed, so
            // from here on Level grades it as a flagged item.
            item.m_customData[Woke] = "1";
            _heldFrame = -1;// the held levels are read again
            // Already awake with the option on means nothing new. With the option off, Awake is
            // always true, but this test is then skipped, so the wake is logged and reported every
            // time.
            if (was && On) return false;
            Plugin.Log.LogInfo("Supporter legendaries: " + legend.Prefab + " was awakened and grows from here.");
            // Woken for another player or with no player, it still returns true, but nothing is
            // shown.
            if (player == null || player != Player.m_localPlayer) return true;
            player.Message(MessageHud.MessageType.Center, Loc.T("legend_awakened", SupporterLegendaries.NameOf(legend)));
            Flash(player, legend);
            return true;
        }

        /// <summary>
        /// The waking shown: a summoning sphere at the player's centre and a
        /// burst at their feet in the legendary's colours, with the caller's
        /// sound.
        /// </summary>
        private static void Flash(Player player, Legend legend)
        {
            // Any exception while spawning or repainting effects is logged as a warning and
            // swallowed, so a failed display never undoes the wake, which is already stored.
            try
            {
                Vector3 center = player.GetCenterPoint();
                GameObject sphere = LegendFx.Steady(WakeLook, center, Quaternion.identity, 1.6f, 4f, FxNear.Ground);
                if (sphere != null) LegendKit.Repaint(sphere, legend.HaloColour, 2.4f);
                GameObject burst = LegendFx.Steady(WakeLook, player.transform.position, Quaternion.identity, 2.4f, 4f, FxNear.Ground);
                // The burst uses the Lit colour only when its alpha is above zero, otherwise the
                // halo colour.
                if (burst != null) LegendKit.Repaint(burst, legend.Lit.a > 0f ? legend.Lit : legend.HaloColour, 1.6f);
                OdinsTwinBlades.Show(WakeSound, center);
            }
            catch (Exception ex) { LegendKit.Warn("the awakening could not be shown", ex); }
        }

        /// <summary>
        /// Once the local player's attack starts, a legendary whose stage is
        /// not yet open loses the bolt or wave its primary or secondary
        /// attack would spawn.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack =
            SafeAccess.FieldRef<Humanoid, Attack>("m_currentAttack");

        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        [HarmonyPostfix]
        private static void Hush(Humanoid __instance, bool __result, bool secondaryAttack)
        {
            // Runs after the attack has begun and acts only if StartAttack succeeded, the field
            // accessor was found, the option is on and the attacker is the local player.
            if (!__result || !On || CurrentAttack == null || !(__instance is Player player) || player != Player.m_localPlayer) return;
            ItemDrop.ItemData item = player.GetCurrentWeapon();
            Legend legend = item != null && item.m_shared != null ? SupporterLegendaries.Of(item.m_shared) : null;
            if (legend == null || legend.Grow == null) return;
            Attack attack = CurrentAttack(player);
            if (attack == null || attack.m_spawnOnTrigger == null) return;
            // The spawn is removed only when it is this legend's own bolt or wave, matched by
            // reference to its made object, and that stage is shut; any other spawn on the attack
            // is left alone.
            bool primary = !secondaryAttack && legend.Bolt != null && attack.m_spawnOnTrigger == legend.Bolt.Made && !Opens(item, LegendWaking.Projectile);
            bool secondary = secondaryAttack && legend.Wave != null && attack.m_spawnOnTrigger == legend.Wave.Made && !Opens(item, LegendWaking.Secondary);
            // Clearing the spawn on the running attack means that attack triggers without spawning
            // its bolt or wave.
            if (primary || secondary) attack.m_spawnOnTrigger = null;
        }

        /// <summary>
        /// Wakes the held legendary by command and reports how grown it is.
        /// </summary>
        internal static string Command(Player player, ItemDrop.ItemData held)
        {
            // Wake's result is ignored, so the reply is the same whether this call woke the item
            // or it was already awake; only an item that does not grow gets the none reply.
            if (held == null || GrowOf(held, out Legend legend) == null) return Loc.T("legend_command_awaken_none");
            Wake(player, held);
            return Loc.T("legend_command_awakened", SupporterLegendaries.NameOf(legend), LegendGrowth.Ripe(legend, LegendGrowth.Fed(held)).ToString(CultureInfo.InvariantCulture));
        }
    }
}
