using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// Legendaries that grow into their power. Each piece keeps a tally of the
    /// kills made while it is held or worn: a boss is worth BossWorth, any
    /// other victim its level. The piece's damage, block, armour and effects
    /// rise with that tally up to its own kill count. The world's balance
    /// setting scales every legendary on top of that.
    /// </summary>
[HarmonyPatch]
internal static class LegendGrowth
{
    internal const string Tally = "MP_legend_fed";
    private const string Counted = "MP_legend_fed_scale";

    /// <summary>
    /// The kill count that tallies were written against before each legendary
    /// had its own. A tally without the Counted mark is rescaled from it.
    /// </summary>
    private const int OldKills = 200;

    // Progression balance: the strength for each number of bosses beaten.
    private static readonly string[] Bosses =
    {
        "defeated_eikthyr", "defeated_gdking", "defeated_bonemass",
        "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader"
    };
    /// <summary>
    /// Indexed by the number of bosses beaten, so it holds one more entry than Bosses: 0 beaten
    /// gives 0.35, all seven give 1.
    /// </summary>
    private static readonly float[] ByBosses = { 0.35f, 0.45f, 0.55f, 0.65f, 0.75f, 0.85f, 0.93f, 1f };

    /// <summary>
    /// A slain boss is worth this many kills. Any other victim is worth its level.
    /// </summary>
    private const int BossWorth = 60;

    /// <summary>
    /// The exponent of the curve from the piece's floor to full. The other
    /// constants are the ends between which the size of the piece's effects
    /// and its blast reach run.
    /// </summary>
    private const float Curve = 0.72f;
    private const float LoudFloor = 0.45f, LoudTop = 1.34f;
    private const float ReachFloor = 0.55f, ReachTop = 1.26f;

    internal static Synced<string> Balance;
    internal static Synced<float> Strength;
    internal static Synced<bool> FinisherGrows;

    private const int MostRecent = 16;

    private static float _mightAt = -10f;
    private static float _might = 1f;
    private static int _wornFrame = -1;
    private static Player _wornBy;
    private static readonly List<ItemDrop.ItemData> WornNow = new List<ItemDrop.ItemData>(4);

    /// <summary>
    /// The world's balance setting as a scale. It is worked out again at most
    /// every two seconds.
    /// </summary>
    internal static float Might()
    {
        // Recomputed at most every two seconds, so a changed setting or a newly beaten boss can
        // take up to two seconds to show.
        if (Time.time - _mightAt < 2f) return _might;
        _mightAt = Time.time;
        _might = Work();
        return _might;
    }

    internal static int Beaten()
    {
        ZoneSystem zones = ZoneSystem.instance;
        if (zones == null) return 0;
        int beaten = 0;
        foreach (string key in Bosses)
            if (zones.GetGlobalKey(key)) beaten++;
        return beaten;
    }

    private static float Work()
    {
        switch (Balance == null ? "As made" : Balance.Value)
        {
            case "Progression":
                // The clamp keeps the index inside ByBosses even if Beaten ever returns more than
                // the list allows.
                return ByBosses[Mathf.Clamp(Beaten(), 0, ByBosses.Length - 1)];
            case "Gentle":
                return 0.6f;
            case "Mighty":
                return 1.5f;
            case "Custom":
                // Custom is a percentage clamped to 25..300, so the scale runs 0.25..3; without a
                // synced value it is 100, giving 1.
                return Mathf.Clamp(Strength != null ? Strength.Value : 100f, 25f, 300f) / 100f;
            default:
                return 1f;
        }
    }

    internal static bool FinisherEarned(ItemDrop.ItemData item)
    {
        if (item == null) return true;
        // While waking is on, a growing piece's finisher depends only on its waking, and the
        // FinisherGrows setting is not consulted.
        if (LegendWaking.On && GrowOf(item) != null) return LegendWaking.Opens(item, 5);
        if (FinisherGrows == null || !FinisherGrows.Value) return true;
        LegendGrow grow = GrowOf(item);
        // A piece without growth always has its finisher; a growing one needs its tally at its
        // full kill count.
        return grow == null || Fed(item) >= grow.Kills;
    }

    internal static string FinisherLeft(ItemDrop.ItemData item)
    {
        LegendGrow grow = GrowOf(item);
        int kills = grow == null ? 0 : grow.Kills;
        return Fed(item).ToString(System.Globalization.CultureInfo.InvariantCulture) + " / "
            + kills.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    internal static int Fed(ItemDrop.ItemData item)
    {
        if (item == null || item.m_customData == null) return 0;
        string text;
        if (!item.m_customData.TryGetValue(Tally, out text)) return 0;
        int parsed;
        int fed = int.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out parsed)
            ? Mathf.Max(0, parsed) : 0;
        // A tally written before the Counted mark was kept against OldKills.
        if (fed > 0 && !item.m_customData.ContainsKey(Counted))
        {
            LegendGrow grow = GrowOf(item);
            // Rescales an unmarked tally to this piece's own count, e.g. 100 of the old 200
            // against 60 kills becomes 30. The result is not written back, so this happens on
            // every read until the next feed marks the piece.
            if (grow != null && grow.Kills != OldKills)
                fed = Mathf.RoundToInt(fed * (float)grow.Kills / OldKills);
        }
        return fed;
    }

    internal static int Worth(Character victim)
    {
        if (victim == null) return 1;
        if (victim.IsBoss()) return BossWorth;
        return Mathf.Max(1, victim.GetLevel());
    }

    /// <summary>
    /// Sets a piece's tally to the given share of its growth and returns the
    /// line that reports it.
    /// </summary>
    internal static string Set(ItemDrop.ItemData item, float share)
    {
        LegendGrow grow = GrowOf(item);
        if (grow == null || item.m_customData == null) return Loc.T("legend_command_grow_none");
        // With waking on, the share is read as a point on the curve and inverted through 1/Curve,
        // so the piece reports the share it was asked for.
        float step = LegendWaking.On ? Mathf.Pow(Mathf.Clamp01(share), 1f / Curve) : Mathf.Clamp01(share);
        // The small subtraction keeps float noise from rounding an exact product up one kill; Min
        // keeps the tally at or below the count.
        int fed = Mathf.Min(grow.Kills, Mathf.CeilToInt(grow.Kills * step - 0.0001f));
        item.m_customData[Tally] = fed.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // The Counted mark stops Fed from rescaling a tally that was written against the new
        // count.
        item.m_customData[Counted] = "1";
        if (share > 0f) item.m_customData["MP_legend_woke"] = "1";
        return Loc.T("legend_command_grown", item.m_shared.m_name,
            Mathf.RoundToInt(Mathf.Clamp01(share) * 100f).ToString(System.Globalization.CultureInfo.InvariantCulture),
            fed.ToString(System.Globalization.CultureInfo.InvariantCulture),
            grow.Kills.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    internal static void Feed(Player player, ItemDrop.ItemData item)
    {
        Feed(player, item, null);
    }

    internal static void Feed(Player player, ItemDrop.ItemData item, Character victim)
    {
        Feed(player, item, victim, false);
    }

    /// <param name="quiet">
    /// True for a worn piece. The kill still counts, but only the message
    /// that the piece has fully grown is shown, and it names the piece.
    /// </param>
    internal static void Feed(Player player, ItemDrop.ItemData item, Character victim, bool quiet)
    {
        Feed(player, item, victim, Worth(victim), quiet);
    }

    // The victims already counted for the worn pieces, the last sixteen.
    private static readonly Queue<Character> Recent = new Queue<Character>(17);

    // Every (piece, victim) pair this client has already credited, so two
    // routes for the same kill onto the same piece cannot both add its worth.
    private static readonly Queue<KeyValuePair<ItemDrop.ItemData, Character>>
        FedOn = new Queue<KeyValuePair<ItemDrop.ItemData, Character>>(17);

    internal static bool FedFor(ItemDrop.ItemData item, Character victim)
    {
        if (item == null || victim == null) return false;
        foreach (KeyValuePair<ItemDrop.ItemData, Character> pair in FedOn)
            if (pair.Key == item && pair.Value == victim) return true;
        return false;
    }

    internal static void Feed(Player player, ItemDrop.ItemData item, Character victim, int worth, bool quiet)
    {
        if (player == null || item == null || item.m_customData == null) return;
        if (victim != null)
        {
            // The same piece and victim pair is credited once, even if the kill arrives by two
            // routes.
            if (FedFor(item, victim)) return;
            FedOn.Enqueue(new KeyValuePair<ItemDrop.ItemData, Character>(item, victim));
            while (FedOn.Count > MostRecent) FedOn.Dequeue();
        }
        Legend legend = SupporterLegendaries.Of(item.m_shared);
        LegendGrow grow = legend == null ? null : legend.Grow;
        if (grow == null) return;
        // A piece that is not awake yet hands the kill to its waking instead.
        if (!LegendWaking.Awake(item)) { LegendWaking.Slain(player, item, victim); return; }
        int before = Fed(item);
        if (before >= grow.Kills) return;                  // Already full: no credit, no message.
        // The waking level is read before the tally changes, so Grew can compare against the level
        // it had before.
        int lv = LegendWaking.Level(item);
        // Any worth below one still counts as one kill, and the tally never passes the kill count.
        int now = Mathf.Min(grow.Kills, before + Mathf.Max(1, worth));
        item.m_customData[Tally] = now.ToString(System.Globalization.CultureInfo.InvariantCulture);
        item.m_customData[Counted] = "1";
        LegendWaking.Grew(player, item, lv);
        if (now >= grow.Kills)
            player.Message(MessageHud.MessageType.Center,
                quiet ? Loc.T("legend_grown_full_worn", SupporterLegendaries.NameOf(legend)) : Loc.T("legend_grown_full"), 0, null);
        else if (!quiet && Ripe(legend, now) != Ripe(legend, before))
            player.Message(MessageHud.MessageType.TopLeft, string.Format(Loc.T("legend_grown_step"), Ripe(legend, now).ToString(System.Globalization.CultureInfo.InvariantCulture) + "%"), 0, null);
    }

    private static LegendGrow GrowOf(ItemDrop.ItemData item)
    {
        Legend legend = item == null ? null : SupporterLegendaries.Of(item.m_shared);
        return legend == null ? null : legend.Grow;
    }

    /// <summary>
    /// How far the tally has filled the piece's kill count, from 0 to 1.
    /// </summary>
    private static float Step(LegendGrow grow, int fed)
    {
        // Max(1, ...) keeps a zero kill count from dividing by zero; such a piece counts as full
        // whenever it has any tally.
        return grow == null ? 1f : Mathf.Clamp01(fed / (float)Mathf.Max(1, grow.Kills));
    }

    /// <summary>
    /// The effect's share, from the piece's floor up to 1.
    /// </summary>
    internal static float Share(Legend legend, int fed)
    {
        LegendGrow grow = legend == null ? null : legend.Grow;
        // Example: floor 0.4, half the kill count: 0.4 + 0.6 * 0.5^0.72, about 0.76.
        return grow == null ? 1f : grow.Floor + (1f - grow.Floor) * Mathf.Pow(Step(grow, fed), Curve);
    }

    /// <summary>
    /// The same curve without the floor, from 0 up to 1.
    /// </summary>
    internal static float Woken(LegendGrow grow, int fed)
    {
        return grow == null ? 1f : Mathf.Pow(Step(grow, fed), Curve);
    }

    /// <summary>
    /// The percentage of ripeness that the messages print.
    /// </summary>
    internal static int Ripe(Legend legend, int fed)
    {
        // The printed percentage follows the same curve that is shown while waking is on, so it
        // starts at 0% and not at the floor.
        return LegendWaking.On ? Mathf.RoundToInt(Woken(legend == null ? null : legend.Grow, fed) * 100f) : Mathf.RoundToInt(Share(legend, fed) * 100f);
    }

    /// <summary>
    /// The scale for the size of the piece's own effects, from LoudFloor up to LoudTop.
    /// </summary>
    internal static float Loud(Legend legend, int fed)
    {
        return legend == null || legend.Grow == null ? 1f : LoudFloor + (LoudTop - LoudFloor) * Step(legend.Grow, fed);
    }

    internal static float Loud(ItemDrop.ItemData item)
    {
        return LegendWaking.Loud(item, Loud(SupporterLegendaries.Of(item), Fed(item)));
    }

    /// <summary>
    /// The share of the bolt's blast reach, from ReachFloor up to ReachTop.
    /// </summary>
    internal static float Reach(Legend legend, int fed)
    {
        return legend == null || legend.Grow == null ? 1f : ReachFloor + (ReachTop - ReachFloor) * Step(legend.Grow, fed);
    }

    internal static float Reach(ItemDrop.ItemData item)
    {
        return Reach(SupporterLegendaries.Of(item), Fed(item));
    }

    /// <summary>
    /// This piece's own share of its growth, from 0 to 1.
    /// </summary>
    internal static float Grown(ItemDrop.ItemData item)
    {
        return Step(GrowOf(item), Fed(item));
    }

    /// <summary>
    /// A legendary's own projectiles (the "MP_Legend_" prefabs) grow in size
    /// and blast reach with the piece.
    /// </summary>
    [HarmonyPatch(typeof(Projectile), "Setup")]
    [HarmonyPostfix]
    private static void GrownFlight(Projectile __instance, ItemDrop.ItemData item)
    {
        if (__instance == null || item == null) return;
        Legend legend = SupporterLegendaries.Of(item.m_shared);
        // Only the mod's own prefabs are scaled, so vanilla projectiles fired from a legendary
        // keep their normal size.
        if (legend == null || legend.Grow == null || !__instance.gameObject.name.StartsWith("MP_Legend_", StringComparison.Ordinal)) return;
        int fed = Fed(item);
        // The scale multiplies whatever the prefab already had, so a projectile set up twice would
        // be scaled twice.
        __instance.transform.localScale = __instance.transform.localScale * Loud(legend, fed);
        __instance.m_aoe = __instance.m_aoe * Reach(legend, fed);
    }

    /// <summary>
    /// Scales a legendary's damage by its growth and the world's balance setting.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetDamage", new Type[] { typeof(int), typeof(float) })]
    [HarmonyPostfix]
    private static void GrownDamage(ItemDrop.ItemData __instance, ref HitData.DamageTypes __result)
    {
        if (__instance == null) return;
        Legend legend = SupporterLegendaries.Of(__instance.m_shared);
        if (legend == null) return;
        float share = legend.Grow == null ? 1f : Share(legend, Fed(__instance));
        // Legendaries without growth are still scaled by the world's balance.
        __result.Modify(share * Might());
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetBaseBlockPower", new Type[] { typeof(int) })]
    [HarmonyPostfix]
    private static void GrownBlock(ItemDrop.ItemData __instance, ref float __result)
    {
        if (__instance == null) return;
        Legend legend = SupporterLegendaries.Of(__instance.m_shared);
        if (legend == null) return;
        // Block and deflection grow only on pieces flagged Block; the others use the world scale
        // alone.
        float share = legend.Grow == null || !legend.Grow.Block ? 1f : Share(legend, Fed(__instance));
        __result = __result * (share * Might());
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetDeflectionForce", new Type[] { typeof(int) })]
    [HarmonyPostfix]
    private static void GrownForce(ItemDrop.ItemData __instance, ref float __result)
    {
        if (__instance == null) return;
        Legend legend = SupporterLegendaries.Of(__instance.m_shared);
        if (legend == null) return;
        float share = legend.Grow == null || !legend.Grow.Block ? 1f : Share(legend, Fed(__instance));
        __result = __result * (share * Might());
    }

    internal static List<ItemDrop.ItemData> Worn(Player player)
    {
        List<ItemDrop.ItemData> worn = new List<ItemDrop.ItemData>(4);
        FillWorn(player, worn);
        return worn;
    }

    private static void FillWorn(Player player, List<ItemDrop.ItemData> into)
    {
        Inventory inventory = player != null ? player.GetInventory() : null;
        if (inventory == null) return;
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            if (item == null || !item.m_equipped) continue;
            Legend legend = SupporterLegendaries.Of(item.m_shared);
            if (legend != null && legend.Worn && legend.Grow != null) into.Add(item);
        }
    }

    /// <summary>
    /// The growing worn pieces, worked out once per frame and player.
    /// </summary>
    internal static List<ItemDrop.ItemData> WornCached(Player player)
    {
        // The shared list is rebuilt whenever the frame or the player changes. A caller must not
        // keep it past the frame.
        if (_wornFrame != Time.frameCount || _wornBy != player)
        {
            _wornFrame = Time.frameCount;
            _wornBy = player;
            WornNow.Clear();
            FillWorn(player, WornNow);
        }
        return WornNow;
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetArmor", new Type[] { typeof(int), typeof(float) })]
    [HarmonyPostfix]
    private static void GrownArmour(ItemDrop.ItemData __instance, ref float __result)
    {
        if (__instance == null || __instance.m_shared == null) return;
        Legend legend = SupporterLegendaries.Of(__instance.m_shared);
        if (legend == null || !legend.Worn || legend.Grow == null) return;
        // Only the shared base armour is reduced by the missing share, so armour from quality
        // levels is left whole. At the floor share of 0.4, 60% of the base is taken off.
        __result = __result - __instance.m_shared.m_armor * (1f - Share(legend, Fed(__instance)));
    }

    /// <summary>
    /// The local player's hits feed the growing pieces they wear. A struck
    /// boss is reported to each piece's waking, and a kill is credited once
    /// per victim.
    /// </summary>
    [HarmonyPatch(typeof(Character), "Damage")]
    [HarmonyPostfix]
    private static void WornGrowth(Character __instance, HitData hit)
    {
        Player player = Player.m_localPlayer;
        // Only hits credited to the local player on non-players count, so each client tallies only
        // its own kills.
        if (__instance == null || hit == null || player == null || __instance.IsPlayer() || !GameAccess.ByLocal(hit, player)) return;
        List<ItemDrop.ItemData> worn = WornCached(player);
        if (worn.Count == 0) return;
        if (__instance.IsBoss())
            foreach (ItemDrop.ItemData item in worn)
                LegendWaking.Struck(player, item, __instance);
        // Recent stops a victim that takes several more damage calls after death from being
        // credited again.
        if (__instance.GetHealth() > 0f || Recent.Contains(__instance)) return;
        Recent.Enqueue(__instance);
        while (Recent.Count > MostRecent) Recent.Dequeue();
        // A copy is iterated because feeding can run code that rebuilds the cached worn list.
        foreach (ItemDrop.ItemData item in worn.ToArray())
            Feed(player, item, __instance, true);
        TrajansUlfhednar.Killed(player, __instance);
        OdinsAlfodr.Killed(player, __instance);
        TordafensSkollHati.Killed(player, __instance);
    }
}
}
