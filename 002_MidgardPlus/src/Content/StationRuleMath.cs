// MidgardPlus: Content/StationRuleMath.cs
// The reading of the per-station rule lists. Mistakes come back in `unread`;
// none of them throws.

using System;
using System.Collections.Generic;

#nullable enable
namespace MidgardPlus.Content
{
  internal static class StationRuleMath
  {
    // A kind name that applies to every station with no entry of its own.
    internal const string Every = "all";

    // kind:number pairs, names run through `alias`. An entry whose name comes
    // back empty is dropped; a kind written twice keeps the later of the two;
    // any other name is kept as written.
    internal static Dictionary<string, int> Kinds(string? raw, Func<string, string> alias, List<string>? unread)
    {
      // Ordinal keys: names are matched as written, after `alias`.
      var table = new Dictionary<string, int>(StringComparer.Ordinal);
      foreach (KeyValuePair<string, int> entry in ReserveMath.Parse(raw, unread))
      {
        // A null `alias` keeps names exactly as parsed.
        string kind = alias != null ? alias(entry.Key) : entry.Key;
        if (!string.IsNullOrEmpty(kind)) table[kind] = entry.Value;
      }
      return table;
    }

    // `kind`'s number in `table`: its own, else the "all" entry, or `fallback`
    // when the table has neither.
    internal static int ForKind(Dictionary<string, int>? table, string? kind, int fallback)
    {
      if (table == null || table.Count == 0) return fallback;
      // A kind's own entry wins over "all", even when it is 0 or below.
      if (!string.IsNullOrEmpty(kind) && table.TryGetValue(kind, out int own)) return own;
      return table.TryGetValue(Every, out int list) ? list : fallback;
    }

    // A reach in metres: the kind's number clamped to [least, most]; a kind
    // with no listing, or a listing of none, gives `fallback` back unclamped.
    internal static float Reach(Dictionary<string, int>? table, string? kind, float fallback, float least, float most)
    {
      int listed = ForKind(table, kind, -1);
      // 0 or negative means "not set", so the fallback comes back without the [least, most] clamp.
      if (listed <= 0) return fallback;
      // Example with least 1, most 100: 150 gives 100, 15 gives 15.
      return Math.Max(least, Math.Min(most, (float)listed));
    }

    // True when a cap is set (above 0) and what has been made has reached it.
    internal static bool Reached(int made, int most) => most > 0 && made >= most;
  }
}
