using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Content;

/// <summary>A supporter weapon that trains keeps a light in its grip.  Its glow wakes from a faint
/// ember to full as the blade is tended, both in our own hands and in the hands of other players
/// nearby, and each new stage it reaches is marked with a short flourish.</summary>
internal static class LegendGlow
{
    private const string RightKey = "MP_LegendGlowR";
    private const string LeftKey = "MP_LegendGlowL";
    private const string FlourishLook = "fx_summon_spirit_spawn";
    private const string FlourishSpark = "vfx_HitSparks";
    private const string FlourishSound = "sfx_staffspiritcaller_cast";

    /// <summary>
    /// These hashes are taken from the same text as RightKey and LeftKey, so what one player
    /// publishes under a key is read back under the matching hash by everyone else. Change a key
    /// and its hash together.
    /// </summary>
    private static readonly int RightRead = "MP_LegendGlowR".GetStableHashCode();
    private static readonly int LeftRead = "MP_LegendGlowL".GetStableHashCode();
    private static readonly int ColorId = Shader.PropertyToID("_Color");

    private static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightInstance =
        SafeAccess.FieldRef<VisEquipment, GameObject>("m_rightItemInstance");

    private static readonly AccessTools.FieldRef<VisEquipment, GameObject> LeftInstance =
        SafeAccess.FieldRef<VisEquipment, GameObject>("m_leftItemInstance");
    private static readonly AccessTools.FieldRef<VisEquipment, int> RightHash =
        SafeAccess.FieldRef<VisEquipment, int>("m_currentRightItemHash");
    private static readonly AccessTools.FieldRef<VisEquipment, int> LeftHash =
        SafeAccess.FieldRef<VisEquipment, int>("m_currentLeftItemHash");

    /// <summary>Those whose glow is carried by the glass around their runes alone: only that glass
    /// is dimmed and brightened, nothing else they emit or light.</summary>
    private static readonly HashSet<string> OwnGlow = new(StringComparer.Ordinal)
    {
        "MP_Legend_Angurvadall", "MP_Legend_Biflindi",  "MP_Legend_Dainsleif",      "MP_Legend_Hnikarr",
        "MP_Legend_Ridill",      "MP_Legend_Thrudhendr", "MP_Legend_Skofnung",     "MP_Legend_Draugadrottinn",
    };

    /// <summary>Those whose build throws a lit loop of their own - their size and effect strength are
    /// left as they are.</summary>
    private static readonly HashSet<string> OwnFx = new(StringComparer.Ordinal)
    {
        "MP_Legend_TrajansHrodvitnir",
    };

    private sealed class Hand
    {
        internal GameObject Host;
        internal float Shine = -1f;
        internal int Built = -1;
        internal int Level = -1;
        internal ItemDrop.ItemData Item;
        internal GameObject Watched;
        internal bool Own;
        internal int Count;
        internal float CountAt;
        internal readonly List<Renderer> Lit = new(8);
        /// <summary>
        /// Lit, LitSlot and LitBase are filled together and stay index-aligned. The same holds for
        /// Shells and ShellBase, Lamps and LampBase, and Puffs and PuffBase. Apply relies on that.
        /// </summary>
        internal readonly List<int> LitSlot = new(8);
        internal readonly List<Color> LitBase = new(8);
        internal readonly List<Renderer> Shells = new(8);
        internal readonly List<Color> ShellBase = new(8);
        internal readonly List<Light> Lamps = new(4);
        internal readonly List<float> LampBase = new(4);
        internal readonly List<ParticleSystem> Puffs = new(4);
        internal readonly List<float> PuffBase = new(4);

        internal void Forget()
        {
            // Lamps and particles are put back at their built strength before they are let go,
            // so a later scan reads them undimmed.
            for (var i = 0; i < Lamps.Count; i++) if (Lamps[i] != null) Lamps[i].intensity = LampBase[i];
            for (var i = 0; i < Puffs.Count; i++)
                if (Puffs[i] != null) { var em = Puffs[i].emission; em.rateOverTimeMultiplier = PuffBase[i]; }
            Host = null;
            Shine = -1f;
            Built = -1;
            Count = 0;
            Lit.Clear(); LitSlot.Clear(); LitBase.Clear();
            Shells.Clear(); ShellBase.Clear();
            Lamps.Clear(); LampBase.Clear();
            Puffs.Clear(); PuffBase.Clear();
        }
    }

    private static readonly Hand MyRight = new();
    private static readonly Hand MyLeft = new();
    /// <summary>
    /// The sent values start below zero, so a hand that never held a growing legendary publishes
    /// nothing at all. Publish skips a -1 while the last sent value is still negative.
    /// </summary>
    private static float _sentRight = -2f; private static float _sentRightAt = -10f;
    private static float _sentLeft = -2f; private static float _sentLeftAt = -10f;

    /// <summary>Another visible player's pair of hands, each tracked on its own.</summary>
    private sealed class Seen
    {
        internal readonly Hand Right = new();
        internal readonly Hand Left = new();
        internal bool Alive;
    }

    private static readonly Dictionary<Player, Seen> Others = new();
    private static readonly List<Player> Gone = new();
    private static readonly List<Renderer> Renderers = new(32);
    private static readonly List<Light> Lights = new(8);
    private static readonly List<ParticleSystem> Systems = new(8);
    private static readonly List<Material> Mats = new(8);

    private static float _dueAt;

    /// <summary>The glow of a weapon whose legacy has not yet woken.</summary>
    internal const float Dormant = 0.08f;

    /// <summary>The glow the moment a legacy takes hold; it climbs to full from here.</summary>
    internal const float Faint = 0.30f;
    internal const float FxLow = 0.60f;
    internal const float FxTop = 1.05f;
    internal const float SizeLow = 0.75f;
    internal const float SizeTop = 1.05f;

    /// <summary>The least share of their particles a lit weapon's effects keep, however dim it is.</summary>
    private const float PuffFloor = 0.10f;
    private const float Every = 0.20f;

    private const float Recount = 3f;
    private const float OthersEvery = 0.5f;
    private const float OthersReach = 45f;
    private const int MostOthers = 8;
    private const string GlowShader = "Unlit/WeaponGlow";

    /// <summary>What a legendary's look asks of its glow.  False for anything else, which therefore
    /// keeps whatever glow it was given - it is none of this.</summary>
    internal static bool Grows(ItemDrop.ItemData item, out Legend legend, out bool awake, out float woken)
    {
        legend = item?.m_shared == null ? null : SupporterLegendaries.Of(item.m_shared);
        awake = true;
        woken = 1f;
        if (legend == null || legend.Grow == null) return false;
        awake = LegendWaking.Awake(item);
        // A legacy that has not woken counts as 0 woken, whatever it has been fed. Only an awake
        // legacy reads its growth, and that reading is clamped to 0..1.
        woken = awake ? Mathf.Clamp01(LegendGrowth.Woken(legend.Grow, LegendGrowth.Fed(item))) : 0f;
        return true;
    }

    /// <summary>
    /// An awake weapon runs from Faint to 1. For example, woken 0.5 gives 0.30 + 0.70 × 0.5 = 0.65.
    /// A weapon that is not awake sits at Dormant, 0.08.
    /// </summary>
    internal static float Shine(bool awake, float woken)
        => awake ? Faint + (1f - Faint) * Mathf.Clamp01(woken) : Dormant;

    /// <summary>How rich the effect laid over the blade's own shape runs: low enough for the shape
    /// to be read through it from the first swing, full only when the legacy is finished with.</summary>
    internal static float Rich(bool awake, float woken)
        => awake ? Mathf.Lerp(FxLow, FxTop, Mathf.Clamp01(woken)) : FxLow;

    /// <summary>The head's size: smallest while asleep and when the legacy first wakes, growing to
    /// full as it is finished with.</summary>
    internal static float Size(bool awake, float woken)
        => awake ? Mathf.Lerp(SizeLow, SizeTop, Mathf.Clamp01(woken)) : SizeLow;

    /// <summary>The head's reads for this item - 1 and 1 for anything that is not a growing
    /// legendary, so every caller works for them exactly as before.</summary>
    internal static bool Scales(ItemDrop.ItemData item, out float size, out float rich)
    {
        size = 1f;
        rich = 1f;
        if (!Grows(item, out var legend, out var awake, out var woken)) return false;
        // Weapons in OwnFx keep size and richness at 1 but still report that they grow.
        if (OwnFx.Contains(legend.Prefab)) return true;
        size = Size(awake, woken);
        rich = Rich(awake, woken);
        return true;
    }

    /// <summary>The honest read-out the panel shows: how far the light has come, and the strength of
    /// the effect over the blade's own look - as a share of its full build, so reaching the top of its
    /// stage shows both at once.  Empty for anything that is not a growing legendary.</summary>
    internal static string Line(ItemDrop.ItemData item)
    {
        if (!Grows(item, out var legend, out var awake, out var woken)) return "";
        if (!awake) return Loc.T("legend_look_dormant");
        // Anything at 0.999 or above reads as whole. This keeps rounding from leaving the line
        // stuck one step short of full.
        if (woken >= 0.999f) return Loc.T("legend_look_whole");
        string glow = Mathf.RoundToInt(Shine(awake, woken) * 100f).ToString(CultureInfo.InvariantCulture);
        // The effect is shown as a share of FxTop, so a freshly woken blade reads 0.60 / 1.05 ≈ 57
        // % while its glow reads 30 %.
        string fx = Mathf.RoundToInt(Rich(awake, woken) / FxTop * 100f).ToString(CultureInfo.InvariantCulture);
        return Loc.T("legend_look_line", glow, fx);
    }

    /// <summary>Keeps our own hands' glow in step every fifth of a second, or at once when what they
    /// hold changes, and that of nearby players twice a second.</summary>
    internal static void Tick()
    {
        if (LegendFx.Blind || RightInstance == null || LeftInstance == null) return;
        var me = Player.m_localPlayer;
        // With no local player, every hand and every other player's record is dropped. The next
        // player to appear then starts from an empty scan and from unknown levels, so no stale
        // flourish fires.
        if (me == null) { MyRight.Forget(); MyLeft.Forget(); MyRight.Item = null; MyLeft.Item = null; Others.Clear(); return; }
        try
        {
            var vis = me.GetVisEquipment();
            if (vis == null) return;

            var now = Time.time;
            // Due when the schedule has passed, or when the clock has jumped back behind it.
            var due = now >= _dueAt || now < _dueAt - 0.4f;

            var right = RightInstance(vis);
            var left = LeftInstance(vis);
            // Rebuilt since it was scanned, or its object swapped out from under it: scanned again,
            // so the lists never reach for what has since been rewritten.
            if (due || right != MyRight.Watched || left != MyLeft.Watched || Rebuilt(MyRight) || Rebuilt(MyLeft))
            {
                // The schedule moves forward only on a scheduled pass. A pass forced by a swapped
                // or rebuilt look leaves the next scheduled pass where it was.
                if (due) _dueAt = now + Every;
                Mine(MyRight, me, me.RightItem, right, due, RightKey, ref _sentRight, ref _sentRightAt);
                Mine(MyLeft, me, me.LeftItem, left, due, LeftKey, ref _sentLeft, ref _sentLeftAt);
            }

            if (now >= _othersAt || now < _othersAt - 1f) { _othersAt = now + OthersEvery; Theirs(me); }
        }
        catch (Exception e) { LegendKit.Warn("the glow of a growing legendary could not be set", e); }
    }

    /// <summary>The hand's look has been rebuilt since it was last scanned.</summary>
    private static bool Rebuilt(Hand hand)
        => hand.Host != null && hand.Built != HeldLooks.Version;

    private static void Mine(
        Hand hand,
        Player me,
        ItemDrop.ItemData item,
        GameObject host,
        bool due,
        string key,
        ref float sent,
        ref float sentAt)
    {
        hand.Watched = host;
        if (host == null || !Grows(item, out var legend, out var awake, out var woken))
        {
            hand.Forget();
            hand.Item = null;
            hand.Level = -1;
            Publish(me, key, -1f, ref sent, ref sentAt);
            return;
        }

        var shine = Shine(awake, woken);
        Publish(me, key, shine, ref sent, ref sentAt);

        if (due)
        {
            // A waking seen while wielding flourishes once, whichever way it rose.  The level is
            // read only on the scheduled passes, not every frame.  Several tiers in a leap mark the
            // single very highest one.
            var level = LegendWaking.Level(item);
            // A flourish needs four things: the same item object as the last scheduled pass, a
            // level already known from that pass, a rise to level 2 or higher, and the waking
            // feature switched on. Equipping an already grown weapon therefore never flourishes.
            if (ReferenceEquals(hand.Item, item) && hand.Level >= 0 && level > hand.Level && level >= 2
                && LegendWaking.On)
                Flourish(me, legend, level);
            hand.Item = item;
            hand.Level = level;
        }

        // A held look freshly made in the hand is a model of its own: the Skjoldr's eyes are set on it before it is scanned.
        if (hand.Host != host) AnimusSkjoldr.Dress(legend, host);
        Keep(hand, host, shine, OwnGlow.Contains(legend.Prefab), due);
    }

    private static void Publish(Player me, string key, float shine, ref float sent, ref float sentAt)
    {
        // Once a hand has sent "none" (or never sent anything), a further "none" is not sent
        // again.
        if (shine < 0f && sent < 0f) return;
        LegendLit.Publish(me, key, shine, ref sent, ref sentAt);
    }

    /// <summary>Rescans the hand when its host or look has changed, or when the three-second count
    /// finds a different number of parts under it, and re-applies the glow when it has moved.</summary>
    private static void Keep(Hand hand, GameObject host, float shine, bool own, bool due)
    {
        var stale = hand.Host != host || hand.Built != HeldLooks.Version;
        var now = Time.time;
        // The cheap recount runs only on due passes, every Recount seconds. If the clock has
        // jumped back by more than 6 s, the recount is also treated as due.
        if (!stale && due && (now >= hand.CountAt || now < hand.CountAt - 6f))
        {
            hand.CountAt = now + Recount;
            stale = Counted(host) != hand.Count;
        }
        if (stale) { Scan(hand, host, own); hand.CountAt = now + Recount; }
        // The glow is reapplied only when it has moved by more than 0.004, or after a rescan.
        // Hand.Shine starting at -1 makes the first Apply certain.
        if (stale || Mathf.Abs(shine - hand.Shine) > .004f) Apply(hand, shine);
    }

    /// <summary>How many renderers and lights a glow hangs under itself right now - the cheap half
    /// of checking it, not a second look at what it is.</summary>
    private static int Counted(GameObject host)
    {
        host.GetComponentsInChildren(true, Renderers);
        host.GetComponentsInChildren(true, Lights);
        var count = Renderers.Count + Lights.Count;
        // These are shared scratch lists and must be left empty for the next caller.
        Renderers.Clear(); Lights.Clear();
        return count;
    }

    /// <summary>A new blade takes one look at itself: what it emits, what it lights around itself,
    /// and which of its parts are already our own glass.</summary>
    private static void Scan(Hand hand, GameObject host, bool own)
    {
        hand.Forget();
        hand.Host = host;
        hand.Own = own;
        hand.Built = HeldLooks.Version;
        host.GetComponentsInChildren(true, Renderers);
        host.GetComponentsInChildren(true, Lights);
        hand.Count = Renderers.Count + Lights.Count;
        foreach (var r in Renderers)
        {
            if (r == null) continue;
            // Particle, trail and line renderers are never part of the blade's own glow.
            if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
            if (HeldLooks.Aura(r.transform)) continue; // each weapon's own work, not part of the glow
            var mine = r.gameObject.name;
            if (mine == "sash") continue;
            r.GetSharedMaterials(Mats);
            var material = Mats.Count > 0 ? Mats[0] : null;
            if (material == null) { Mats.Clear(); continue; }

            // The glass around the runes is told by its name or by the shader it is built on.
            var shell = mine.StartsWith("MP_RarityShell", StringComparison.Ordinal)
                        || material.shader != null && material.shader.name == GlowShader;
            if (shell)
            {
                if (material.HasProperty(ColorId))
                {
                    hand.Shells.Add(r);
                    // The colour is captured once at scan time as the base. Apply always scales
                    // from it, so repeated applies never compound.
                    hand.ShellBase.Add(material.GetColor(ColorId));
                }
            }
            else if (!own)
            {
                // Whatever else it glows is told by its emission carrying light.
                for (var i = 0; i < Mats.Count; i++)
                {
                    var m = Mats[i];
                    if (m == null || !m.HasProperty(LegendLit.Emission)) continue;
                    var built = m.GetColor(LegendLit.Emission);
                    // A material whose emission is black is left out. Scaling it would change
                    // nothing, and it would not be restored.
                    if (built.maxColorComponent <= 0.001f) continue;
                    hand.Lit.Add(r);
                    // A renderer with a single material uses -1 and goes through LegendLit.Emit. A
                    // renderer with several materials records the index of each lit material, so
                    // only that slot's property block is written.
                    hand.LitSlot.Add(Mats.Count == 1 ? -1 : i);
                    hand.LitBase.Add(built);
                }
            }
            Mats.Clear();
        }
        Renderers.Clear();

        // Our own blades are lit by their glass alone - their lights and particles are left be.
        if (own) { Lights.Clear(); return; }
        foreach (var light in Lights)
        {
            if (light == null || HeldLooks.Aura(light.transform)) continue;
            // Lights whose names start with "MP_Rarity" are left out, the same way rarity glass is
            // kept apart from ordinary emitters.
            if (light.gameObject.name.StartsWith("MP_Rarity", StringComparison.Ordinal)) continue;
            hand.Lamps.Add(light);
            hand.LampBase.Add(light.intensity);
        }
        host.GetComponentsInChildren(true, Systems);
        foreach (var system in Systems)
        {
            if (system == null || HeldLooks.Aura(system.transform)) continue;
            hand.Puffs.Add(system);
            hand.PuffBase.Add(system.emission.rateOverTimeMultiplier);
        }
        Systems.Clear();
        Lights.Clear();
    }

    private static MaterialPropertyBlock _block;

    private static void Apply(Hand hand, float shine)
    {
        _block ??= new MaterialPropertyBlock();
        for (var i = 0; i < hand.Lit.Count; i++)
        {
            var r = hand.Lit[i];
            if (r == null) continue;
            var slot = hand.LitSlot[i];
            if (slot < 0) LegendLit.Emit(r, hand.LitBase[i] * shine);
            else
            {
                r.GetPropertyBlock(_block, slot);
                _block.SetColor(LegendLit.Emission, hand.LitBase[i] * shine);
                r.SetPropertyBlock(_block, slot);
            }
        }
        for (var i = 0; i < hand.Shells.Count; i++)
        {
            var r = hand.Shells[i];
            if (r == null) continue;
            var color = hand.ShellBase[i];
            // The glass is dimmed through its alpha only. The hue stays as built.
            color.a *= shine;
            r.GetPropertyBlock(_block);
            _block.SetColor(ColorId, color);
            r.SetPropertyBlock(_block);
        }
        for (var i = 0; i < hand.Lamps.Count; i++)
            if (hand.Lamps[i] != null) hand.Lamps[i].intensity = hand.LampBase[i] * shine;
        for (var i = 0; i < hand.Puffs.Count; i++)
            if (hand.Puffs[i] != null)
            {
                var em = hand.Puffs[i].emission;
                // Particles never fall below a tenth of their rate. A dormant blade at 0.08
                // therefore keeps 0.10 of its particles instead of 0.08.
                em.rateOverTimeMultiplier = hand.PuffBase[i] * Mathf.Max(PuffFloor, shine);
            }
        hand.Shine = shine;
    }

    /// <summary>Who else is near, and the glow their hands publish - up to a handful of players in
    /// reach, each hand kept on its own; those no longer seen are forgotten.</summary>
    private static void Theirs(Player me)
    {
        // This is a mark and sweep. Every entry is marked unseen, players found in reach are
        // marked again, and entries still unmarked are removed afterwards.
        foreach (var kv in Others) kv.Value.Alive = false;
        var all = Player.GetAllPlayers();
        var around = me.transform.position;
        var seen = 0;
        // At most MostOthers players are tracked, taken in the order GetAllPlayers returns them.
        // Anyone beyond that is swept.
        for (var n = 0; n < all.Count && seen < MostOthers; n++)
        {
            var player = all[n];
            if (player == null || player == me) continue;
            // Distances are compared squared: 45 × 45 = 2025.
            if ((player.transform.position - around).sqrMagnitude > OthersReach * OthersReach) continue;
            var vis = player.GetVisEquipment();
            if (vis == null) continue;
            if (!Others.TryGetValue(player, out var entry)) Others[player] = entry = new Seen();
            entry.Alive = true;
            seen++;
            Remote(entry.Right, vis, RightInstance(vis), RightHash != null ? RightHash(vis) : 0,
                LegendLit.Read(player, RightRead));
            Remote(entry.Left, vis, LeftInstance(vis), LeftHash != null ? LeftHash(vis) : 0,
                LegendLit.Read(player, LeftRead));
        }
        foreach (var kv in Others) if (!kv.Value.Alive) Gone.Add(kv.Key);
        for (var i = 0; i < Gone.Count; i++)
        {
            var gone = Others[Gone[i]];
            gone.Right.Forget();
            gone.Left.Forget();
            Others.Remove(Gone[i]);
        }
        Gone.Clear();
    }

    private static void Remote(Hand hand, VisEquipment vis, GameObject host, int hash, float shine)
    {
        // A negative reading means the hand publishes no growing glow, so its cached parts are
        // dropped and left untouched.
        if (host == null || shine < 0f) { hand.Forget(); return; }
        // The item in the hand is read back by the hash it was built from, and only when the host
        // turns - the blade not being used has no business touching the item database at all.
        var own = false;
        // The item prefab is looked up by its hash only when the host object changes. Between
        // changes, the last answer for own is reused.
        if (hand.Host != host && ObjectDB.instance != null)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(hash);
            own = prefab != null && OwnGlow.Contains(prefab.name);
        }
        else own = hand.Own;
        // Published values are clamped before use, so an out-of-range reading cannot push another
        // player's glow above its built strength.
        Keep(hand, host, Mathf.Clamp01(shine), own, due: true);
    }

    private static float _othersAt;

    /// <summary>The legacy taking hold, shown at once on the blade itself while it is wielded - a
    /// flare, a spark and a sound, larger for the top tier.  Local only; anyone else watching it
    /// grow sees its stage change, and no more.</summary>
    private static void Flourish(Player player, Legend legend, int level)
    {
        // The flourish is shown only for the local player.
        if (player == null || legend == null || player != Player.m_localPlayer) return;
        try
        {
            // Stage 5 and above counts as the top tier, and its flare and spark are drawn larger.
            var big = level >= 5;
            // A legend whose Lit colour has zero alpha flares in its halo colour instead.
            var colour = legend.Lit.a > 0f ? legend.Lit : legend.HaloColour;
            var at = player.GetCenterPoint();
            var flare = LegendFx.Steady(FlourishLook, player.transform.position, Quaternion.identity,
                big ? 1.2f : 0.8f, 2.5f, FxNear.Ground);
            if (flare != null) LegendKit.Repaint(flare, colour, big ? 2.2f : 1.6f);
            var spark = LegendFx.Steady(FlourishSpark, at, Quaternion.identity, big ? 1.4f : 1f, 1.5f, FxNear.Hand);
            if (spark != null) LegendKit.Repaint(spark, legend.HaloColour, 2f);
            LegendFx.Steady(FlourishSound, at, Quaternion.identity, 1f, 3f, FxNear.Push);
            Plugin.Detail($"Supporter legendaries: {legend.Prefab} flared as it grew into stage {level}.");
        }
        catch (Exception e) { LegendKit.Warn("the growth flourish could not be shown", e); }
    }
}
