using System;
using System.Collections.Generic;
using System.Globalization;

namespace Groundwork;

/// <summary>
/// The part's text, looked up by key. The English table ships here; a word the game's localization
/// holds for the key wins, and a key missing from both gives the caller's fallback.
/// </summary>
internal static class GroundworkLocalization
{
    private static readonly Dictionary<string, string> English = new(StringComparer.Ordinal)
    {
        ["groundwork_item_gw_seedraspberry"] = "Raspberry seeds",
        ["groundwork_item_gw_seedblueberry"] = "Blueberry seeds",
        ["groundwork_item_gw_seedcloudberry"] = "Cloudberry seeds",
        ["groundwork_item_gw_seedlingonberry"] = "Lingonberry seeds",
        ["groundwork_item_gw_seeddandelion"] = "Dandelion seeds",
        ["groundwork_item_gw_sporemushroom"] = "Mushroom spores",
        ["groundwork_item_gw_sporeyellowmushroom"] = "Yellow mushroom spores",
        ["groundwork_item_gw_sporebluemushroom"] = "Blue mushroom spores",
        ["groundwork_item_gw_seedthistle"] = "Thistle seeds",
        ["groundwork_item_gw_sporesmokepuff"] = "Smoke puff spores",
        ["groundwork_item_gw_sporefiddlehead"] = "Fiddlehead spores",
        ["groundwork_item_seed_description"] = "Plant it with the cultivator to grow this forage.",
        ["groundwork_item_spore_description"] = "Plant it with the cultivator to grow this forage.",
        ["groundwork_uproot_hint"] = "Uproot planted forage",
        ["groundwork_uproot_hint_wild"] = "Uproot planted forage and some wild forage",
        ["groundwork_fertilizer_wait_for_plant"] = "Wait a moment for the plant's health check, then try fertilizing again.",
        ["groundwork_fertilizer_unavailable"] = "This target cannot be fertilized right now.",
        ["groundwork_fertilizer_tooltip"] = "Fertilizer · {0} per item\nAim at a growing plant or regrowing forage and press this item's hotbar key. Uses only what is needed from this stack.",
        ["groundwork_cost_or"] = "or",
        ["groundwork_brush_radius"] = "Brush radius {0} m",
        ["groundwork_crop_growth"] = "Grows in {0}",
    };

    /// <summary>Gives the game's localization the $groundwork_* words, so item names and descriptions resolve.</summary>
    internal static void Register()
    {
        foreach (KeyValuePair<string, string> word in English)
            Localization.instance.AddWord(word.Key, word.Value);
    }

    internal static string Text(string key, string fallback)
    {
        string token = "$" + key;
        string localized = Localization.instance?.Localize(token);
        if (localized != null && localized != token) return localized;
        return English.TryGetValue(key, out string text) ? text : fallback;
    }

    internal static string Format(string key, string fallback, params object[] args)
    {
        try { return string.Format(CultureInfo.InvariantCulture, Text(key, fallback), args); }
        // A translation with broken placeholders falls back to the English text.
        catch (FormatException) { return string.Format(CultureInfo.InvariantCulture, fallback, args); }
    }

    /// <summary>Whole seconds as hours, minutes and seconds, leaving out zero parts: 1000 gives "16m 40s".</summary>
    internal static string FormatDuration(int seconds)
    {
        if (seconds <= 0) return "0s";
        int hours = seconds / 3600, minutes = seconds / 60 % 60, rest = seconds % 60;
        var parts = new List<string>(3);
        if (hours > 0) parts.Add(hours + "h");
        if (minutes > 0) parts.Add(minutes + "m");
        if (rest > 0) parts.Add(rest + "s");
        return string.Join(" ", parts);
    }
}
