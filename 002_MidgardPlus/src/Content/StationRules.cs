// MidgardPlus: Content/StationRules.cs
// How far a station reaches for chests, the most of one thing a station
// makes, and how much of an item the chests keep back. Each is a
// name:number list a synced setting fills; what the list does not name falls
// back to the caller's number, so an empty list changes nothing.

using System;
using System.Collections.Generic;
using UnityEngine;
using MidgardPlus.Patches;

#nullable enable
namespace MidgardPlus.Content
{
  internal static class StationRules
  {
    // The rule-list kind shared by the tar, feather and guck collectors.
    internal const string Collector = "collector";

    internal static Synced<string>? Ranges;
    internal static Synced<string>? Keeps;
    internal static Synced<string>? MostMade;

    // Maps a written kind name to the one the rules are keyed by.
    private static readonly Func<string, string> Kind = KindName;

    /// <summary>
    /// Every collector spelling folds into one kind, so one entry covers tar, feather and guck
    /// collectors.
    /// </summary>
    private static string KindName(string token)
      => token switch
      {
        "collector" or "collectors" or "tar" or "tarcollector"
          or "feather" or "feathers" or "feathercollector"
          or "guck" or "guckcollector"
          => Collector,
        _ => StationFillPatches.Alias(token),
      };

    // The parsed lists, re-read only when their setting's text changes.
    private static Dictionary<string, int> _ranges = new(StringComparer.Ordinal);
    private static Dictionary<string, int> _most   = new(StringComparer.Ordinal);
    private static Dictionary<string, int> _keeps  = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, int> KeepCache = new(StringComparer.Ordinal);
    private static string? _rangesFrom, _mostFrom, _keepsFrom;

    // Bounds for a listed reach, in metres.
    private const float Least = 1f, Most = 100f;

    // Reads the synced setting again only when the text differs, and logs why
    // a written entry did nothing.
    private static Dictionary<string, int> Read(Synced<string>? setting, string name,
      ref string? from, Dictionary<string, int> table)
    {
      string text = setting?.Value ?? "";
      // Same text as last time: the cached table is reused and warnings are not logged again.
      if (string.Equals(text, from, StringComparison.Ordinal)) return table;
      from = text;
      var unread = new List<string>();
      Dictionary<string, int> read = StationRuleMath.Kinds(text, Kind, unread);
      foreach (string bad in unread)
        Plugin.Log.LogWarning($"{name}: couldn't read \"{bad}\". Write it like kiln:15, with a whole number.");
      return read;
    }

    // How far a station of `kind` reaches for chests, in metres. A kind with
    // no listing, or a listing of none, gives `fallback` back unclamped.
    internal static float Range(string kind, float fallback)
    {
      _ranges = Read(Ranges, "Station chest range", ref _rangesFrom, _ranges);
      return StationRuleMath.Reach(_ranges, kind, fallback, Least, Most);
    }

    // The most a station of `kind` may make. 0 is no cap.
    internal static int MostFor(string kind)
    {
      _most = Read(MostMade, "Station max production", ref _mostFrom, _most);
      // A negative listed cap is read as 0, no cap.
      return Mathf.Max(0, StationRuleMath.ForKind(_most, kind, 0));
    }

    // How much of the item named `sharedName` the chests keep back: its listed
    // number, else `fallback` (never below 0).
    internal static int Keep(string? sharedName, int fallback)
    {
      int listed = KeepListed(sharedName);
      // A listed 0 is kept as 0 (keep nothing back); only a missing listing falls to `fallback`.
      return listed >= 0 ? listed : Mathf.Max(0, fallback);
    }

    // The listed number for any of the item's names, or -1 with none; cached
    // per name once localization and the object database are up.
    private static int KeepListed(string? sharedName)
    {
      string text = Keeps?.Value ?? "";
      if (!string.Equals(text, _keepsFrom, StringComparison.Ordinal))
      {
        _keepsFrom = text;
        // New text invalidates every cached lookup made from the old list.
        KeepCache.Clear();
        var unread = new List<string>();
        // Keeps are matched by item name, so they skip the station-kind alias that the other lists
        // use.
        _keeps = ReserveMath.Parse(text, unread);
        foreach (string bad in unread)
          Plugin.Log.LogWarning($"Station keeps in chests: couldn't read \"{bad}\". Write it like Wood:50, with a whole number.");
      }
      if (_keeps.Count == 0 || string.IsNullOrEmpty(sharedName)) return -1;
      if (KeepCache.TryGetValue(sharedName, out int cached)) return cached;

      int found = -1;
      // The first of the item's names with a listing wins.
      foreach (string name in CraftReserve.Names(sharedName))
      {
        string key = ReserveMath.Squash(name);
        if (key.Length > 0 && _keeps.TryGetValue(key, out int most)) { found = most; break; }
      }
      // Results are cached only once localization and the object database exist, since names read
      // before then may be incomplete; a miss (-1) is cached too.
      if (Localization.instance != null && ObjectDB.instance != null) KeepCache[sharedName] = found;
      return found;
    }

    // The rule-list kind of a station.
    internal static string KindOf(Component station)
    {
      if (station is Fireplace)       return "fires";
      if (station is CookingStation)  return "cookingstation";
      if (station is Fermenter)       return "fermenter";
      if (station is Beehive)         return "beehive";
      if (station is SapCollector)    return "sapcollector";
      ZNetView? view = station != null ? station.GetComponent<ZNetView>() : null;
      // Anything not matched above, and any station without a valid view, is handled by
      // StationFillPatches or else counts as a smelter.
      return view != null && view.IsValid() ? StationFillPatches.KindOf(view) : "smelter";
    }
  }
}
