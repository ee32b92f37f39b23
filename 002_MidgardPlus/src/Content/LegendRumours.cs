/*
 * Hands out rumours of where each legendary item can be found. Each legend gets one home: a point
 * in the world, chosen from the world seed and the legend's id, in a biome tied to one of its drop
 * sources. Tick runs each frame but does its work only every two seconds. Once the player has
 * stayed in that home's biome for a while, it has the raven tell the rumour and, if the map option
 * is on, pins the spot with a search circle. Pull and the tier helpers reuse the same homes and
 * source tables to weight drops and to decide which sources may carry which legend. All cached
 * state is cleared when the network shuts down.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using Splatform;
using UnityEngine;

namespace MidgardPlus.Content;

/// <summary>
/// A legend's chosen home, built once by Dig and cached in Homes for the rest of the session.
/// </summary>
internal sealed class LegendHome
{
    /// <summary>
    /// Centre of the search area on the ground plane; y is always 0.
    /// </summary>
    internal Vector3 At;
    /// <summary>
    /// Radius in metres around At that counts as inside the home; it is set to SearchReach.
    /// </summary>
    internal float Reach;
    internal bool Chest;
    /// <summary>
    /// The single biome taken from Lands for the chosen source, not the biome bits sampled at At.
    /// </summary>
    internal Heightmap.Biome Land;
    /// <summary>
    /// Index into Quarters: the compass direction of At as seen from the world centre.
    /// </summary>
    internal int Quarter;
    /// <summary>
    /// Index into Bands: 0, 1 or 2 by unscaled distance from the centre.
    /// </summary>
    internal int Band;
    internal int Stars;
    internal string Id = "";
    internal string Prefab = "";
    internal string Source = "";
}

[HarmonyPatch]
internal static class LegendRumours
{
    /// <summary>
    /// Synced options; either may be null before setup, so On and Mapped check for that.
    /// </summary>
    internal static Synced<bool> Enabled;
    internal static Synced<bool> OnMap;

    internal const float SearchReach = 700f;
    /// <summary>
    /// Drop weight multiplier for a kill or chest inside a legend's home circle.
    /// </summary>
    private const float Favour = 4f;
    /// <summary>
    /// Inner and outer radii of the ring where homes are placed, before world scaling; the rim
    /// value is used for AshLands and DeepNorth homes.
    /// </summary>
    private const float MinFromMiddle = 1200f;
    private const float MaxFromMiddle = 9200f;
    private const float RimFromMiddle = 9800f;
    /// <summary>
    /// Number of random points Dig tries before giving up on a home.
    /// </summary>
    private const int Tries = 900;
    /// <summary>
    /// Seconds the player must stay in one biome, seconds of silence after a rumour, and seconds
    /// between Tick runs.
    /// </summary>
    private const float Settle = 12f;
    private const float Between = 90f;
    private const float Every = 2f;
    internal const int HardestTier = 7;

    /// <summary>
    /// Biome seen on the last Tick and the time the player entered it; a rumour waits until the
    /// player has stayed Settle seconds.
    /// </summary>
    private static Heightmap.Biome _standingIn;
    private static float _standingSince;
    /// <summary>
    /// Time before which Tick does nothing, and time before which no new rumour is told.
    /// </summary>
    private static float _next;
    private static float _quiet;
    /// <summary>
    /// Stops the warning in Tick from repeating. Reset leaves it alone, so it is logged once per
    /// run of the game.
    /// </summary>
    private static bool _warned;
    /// <summary>
    /// Built on first use by StonePrefixes and never cleared.
    /// </summary>
    private static Dictionary<string, Heightmap.Biome> _stones;

    internal static bool On
    {
        // Rumours work only when the synced option is set and supporter legendary loot is active.
        get { return Enabled != null && Enabled.Value && SupporterLegendaries.Loot; }
    }

    internal static bool Mapped
    {
        get { return On && OnMap != null && OnMap.Value; }
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(ZNet), "Shutdown")]
    internal static void Reset()
    {
        // Runs before the network shuts down, so homes, told flags and pins from one world do not
        // carry into the next.
        Homes.Clear();
        Told.Clear();
        Pinned.Clear();
        Areas.Clear();
        _standingIn = Heightmap.Biome.None;
        _standingSince = 0f;
        _next = 0f;
        _quiet = 0f;
    }

    /// <summary>
    /// Gets a legend's home, digging and caching it on first request. A null result is cached too,
    /// so a legend with no home is not retried until Reset.
    /// </summary>
    internal static LegendHome Home(Legend legend)
    {
        if (legend == null || string.IsNullOrEmpty(legend.Id))
        {
            return null;
        }
        LegendHome known;
        if (Homes.TryGetValue(legend.Id, out known))
        {
            return known;
        }
        WorldGenerator world = WorldGenerator.instance;
        // No world generator means no seed to work from; nothing is cached so a later call can try
        // again.
        if (world == null)
        {
            return null;
        }
        LegendHome home = Dig(world, legend);
        Homes[legend.Id] = home;
        if (home == null)
        {
            Plugin.Detail("Legendary rumours: " + legend.Prefab + " has no home in this world, so no rumour is told about it.");
        }
        else
        {
            Plugin.Log.LogInfo("Legendary rumours: " + legend.Prefab + " sleeps in " + home.Source + " within " + Mathf.RoundToInt(home.Reach).ToString() + " m of " + home.At.ToString("F0") + ", drawn from world seed " + world.GetSeed().ToString(CultureInfo.InvariantCulture) + ".");
        }
        return home;
    }

    /// <summary>
    /// Builds a home that is the same on every run for a given world seed and legend id. It picks a
    /// drop source by weight, then samples up to Tries points in a ring around the centre until one
    /// lies in that source's biome. The radius is uniform between min and max, so points fall more
    /// densely toward the inner edge.
    /// </summary>
    private static LegendHome Dig(WorldGenerator land, Legend legend)
    {
        System.Random rng = new System.Random(Mix(land.GetSeed(), legend.Id));
        LegendDrop drop = Pick(legend, rng);
        Heightmap.Biome biome;
        if (drop == null || !Lands.TryGetValue(drop.Source, out biome))
        {
            return null;
        }
        float scale = WorldShape.LayoutScale;
        float min = WorldShapeMath.Scaled(MinFromMiddle, scale);
        // AshLands and DeepNorth use the larger rim radius, which lets the ring reach farther out.
        float max = WorldShapeMath.Scaled((biome & (Heightmap.Biome.AshLands | Heightmap.Biome.DeepNorth)) != 0 ? RimFromMiddle : MaxFromMiddle, scale);
        for (int attempt = 0; attempt < Tries; attempt++)
        {
            double angle = rng.NextDouble() * Math.PI * 2d;
            float distance = min + (float)rng.NextDouble() * (max - min);
            Vector3 point = new Vector3((float)Math.Cos(angle) * distance, 0f, (float)Math.Sin(angle) * distance);
            // GetBiome returns a flag and biome is a flag, so a bitwise test checks the match.
            if ((land.GetBiome(point) & biome) != 0)
            {
                return new LegendHome
                {
                    Id = legend.Id,
                    Prefab = legend.Prefab,
                    At = point,
                    Reach = SearchReach,
                    Source = drop.Source,
                    Chest = drop.Chest,
                    Land = biome,
                    Quarter = QuarterOf(point),
                    Band = BandOf(distance / scale),
                    Stars = drop.Stars
                };
            }
        }
        return null;
    }

    /// <summary>
    /// Weighted choice among drops that can host a rumour: positive Percent, a source listed in
    /// Places, not a boss or mini-boss, and Allowed for the legend's tier. With weights 30 and 10,
    /// total is 40; a roll of 35 leaves 5 after the first and -5 after the second, so the second is
    /// chosen.
    /// </summary>
    private static LegendDrop Pick(Legend legend, System.Random rng)
    {
        List<LegendDrop> candidates = new List<LegendDrop>();
        float total = 0f;
        foreach (LegendDrop drop in legend.Drops ?? new LegendDrop[0])
        {
            if (drop != null && !(drop.Percent <= 0f) && !string.IsNullOrEmpty(drop.Source) && Places.ContainsKey(drop.Source) && !Fixed(drop.Source) && Allowed(legend, drop))
            {
                candidates.Add(drop);
                total += drop.Percent;
            }
        }
        if (candidates.Count == 0)
        {
            return null;
        }
        float roll = (float)rng.NextDouble() * total;
        foreach (LegendDrop drop in candidates)
        {
            roll -= drop.Percent;
            if (roll <= 0f)
            {
                return drop;
            }
        }
        // Reached only when float rounding leaves roll slightly above zero after the last
        // candidate.
        return candidates[candidates.Count - 1];
    }

    /// <summary>
    /// Hashes the seed and the id into one non-negative int so that each legend gets its own random
    /// stream per world. The hash XORs each character in, then multiplies.
    /// </summary>
    private static int Mix(int seed, string id)
    {
        uint hash = 2166136261u ^ (uint)seed;
        foreach (char ch in id)
        {
            hash = (hash ^ ch) * 16777619u;
        }
        // Clearing the sign bit keeps the value non-negative for System.Random.
        return (int)hash & int.MaxValue;
    }

    /// <summary>
    /// Turns a ground offset into one of 8 compass steps. Atan2(x, z) makes +z angle 0 and +x angle
    /// 90, matching Quarters index 0 north and 2 east. For example, (100, 0, 100) gives 45 degrees,
    /// which is index 1, northeast.
    /// </summary>
    private static int QuarterOf(Vector3 at)
    {
        float angle = Mathf.Atan2(at.x, at.z) * Mathf.Rad2Deg;
        if (angle < 0f)
        {
            angle += 360f;
        }
        // Angles from 337.5 up round to 8, and the modulo wraps them back to north.
        return Mathf.RoundToInt(angle / 45f) % 8;
    }

    private static int BandOf(float reach)
    {
        if (reach < 3500f)
        {
            return 0;
        }
        if (reach < 7000f)
        {
            return 1;
        }
        return 2;
    }

    /// <summary>
    /// General hint: biome, compass quarter and ring band, all measured from the world centre.
    /// </summary>
    internal static string Where(LegendHome home)
    {
        return Loc.T("rumour_where",
            Loc.T("rumour_land_" + home.Land.ToString().ToLowerInvariant()),
            Loc.T("rumour_quarter_" + Quarters[home.Quarter]),
            Loc.T("rumour_band_" + Bands[home.Band]));
    }

    /// <summary>
    /// Hint relative to a position. Under 2000 m the distance is rounded to 100 m, with at least
    /// 100 m: 1440 m reads 1400 and 30 m reads 100. From 2000 m up it is rounded to whole
    /// kilometres, so 2600 m reads 3 km.
    /// </summary>
    internal static string WhereFrom(LegendHome home, Vector3 from)
    {
        Vector3 offset = home.At - from;
        offset.y = 0f;
        float distance = offset.magnitude;
        string far = distance < 2000f
            ? Loc.T("rumour_dist_m", (Mathf.Max(1, Mathf.RoundToInt(distance / 100f)) * 100).ToString(CultureInfo.InvariantCulture))
            : Loc.T("rumour_dist_km", Mathf.RoundToInt(distance / 1000f).ToString(CultureInfo.InvariantCulture));
        string land = Loc.T("rumour_land_" + home.Land.ToString().ToLowerInvariant());
        string quarter = Loc.T("rumour_quarter_" + Quarters[home.Quarter]);
        // Inside the search circle the hint names only the biome and quarter, not a distance.
        if (distance <= home.Reach)
        {
            return Loc.T("rumour_where_here", land, quarter);
        }
        // The direction word comes from the offset toward the home, so it points from the given
        // position, not from the centre.
        return Loc.T("rumour_where_from", land, quarter, far, Loc.T("rumour_dir_" + Quarters[QuarterOf(offset)]));
    }

    /// <summary>
    /// Names the source place, falling back to the raw source name if it has no key, and adds a
    /// star wording for starred sources.
    /// </summary>
    internal static string Place(LegendHome home)
    {
        string key;
        string place = Places.TryGetValue(home.Source, out key) ? Loc.T("rumour_place_" + key) : home.Source;
        if (home.Stars >= 2)
        {
            return Loc.T("rumour_place_star2", place);
        }
        if (home.Stars == 1)
        {
            return Loc.T("rumour_place_star1", place);
        }
        return place;
    }

    /// <summary>
    /// Uses a legend-specific body text if English has one, otherwise the shared text, and adds the
    /// map hint only when pins are drawn.
    /// </summary>
    private static string Body(Legend legend, LegendHome home, Vector3 from)
    {
        string key = "rumour_hugin_body_" + legend.Id;
        if (!Loc.Has("English", key))
        {
            key = "rumour_hugin_body";
        }
        string body = Loc.T(key, SupporterLegendaries.NameOf(legend), WhereFrom(home, from), Place(home));
        if (!Mapped)
        {
            return body;
        }
        return body + "\n\n" + Loc.T("rumour_map_hint");
    }

    internal static void Tick()
    {
        // Throttles the work to once every Every seconds. _next is set before the On check, so the
        // throttle also applies while the feature is off.
        if (Time.time < _next)
        {
            return;
        }
        _next = Time.time + Every;
        if (!On)
        {
            return;
        }
        Player player = Player.m_localPlayer;
        if (player == null || Tutorial.instance == null || WorldGenerator.instance == null)
        {
            return;
        }
        // Fixes up saved pins and circles before anything else, even if no rumour follows.
        Refresh();
        Heightmap.Biome biome = player.GetCurrentBiome();
        // A biome change only restarts the settle timer; nothing is told on that tick.
        if (biome != _standingIn)
        {
            _standingIn = biome;
            _standingSince = Time.time;
            return;
        }
        if (Time.time < _standingSince + Settle || Time.time < _quiet)
        {
            return;
        }
        // At most one home is dug per tick, since each Dig may sample hundreds of points.
        bool dug = false;
        foreach (Legend legend in SupporterLegendaries.All)
        {
            if (legend == null || string.IsNullOrEmpty(legend.Id))
            {
                continue;
            }
            if (!Homes.ContainsKey(legend.Id))
            {
                // A second home still needs digging: move _next to now so the next frame carries
                // on, instead of waiting two seconds.
                if (dug)
                {
                    _next = Time.time;
                    return;
                }
                dug = true;
            }
            LegendHome home = Home(legend);
            if (home == null)
            {
                // Legends without a home are marked told so they are never offered.
                Told.Add(legend.Id);
                continue;
            }
            if (home.Land != biome)
            {
                continue;
            }
            string name = SupporterLegendaries.NameOf(legend);
            try
            {
                // The pin is placed even when the rumour was told before, so it is restored for a
                // character that already heard it. Pinned stays set after the player deletes the
                // pin, so it is not put back until Reset.
                if (!Pinned.Contains(legend.Id) && Mark(home, name))
                {
                    Pinned.Add(legend.Id);
                }
                // Told blocks repeats within this session and the seen-tutorial key blocks repeats
                // across sessions; both must be clear before a rumour is shown.
                if (!Told.Add(legend.Id) || player.HaveSeenTutorial("mp_rumour_" + legend.Id))
                {
                    continue;
                }
                if (BossHugin.Show(player, "mp_rumour_" + legend.Id, Body(legend, home, player.transform.position), Loc.T("rumour_hugin_label", name), Loc.T("rumour_hugin_topic", name)))
                {
                    Plugin.Log.LogInfo("Legendary rumours: Hugin told this character where " + legend.Prefab + " sleeps.");
                }
                // The quiet time starts whether or not Show reported success, and only one rumour
                // is handled per tick.
                _quiet = Time.time + Between;
                return;
            }
            catch (Exception e)
            {
                if (!_warned)
                {
                    _warned = true;
                    Plugin.Log.LogWarning("Legendary rumours: the raven could not bring a rumour, so nothing is said. Everything else carries on. " + e.Message);
                }
            }
        }
    }

    /// <summary>
    /// Shows a home on the map. If a saved pin with this label exists, only the circle is added;
    /// otherwise a double-size boss pin is added with it. Returns false when map pins are off, the
    /// map is missing, or no pin could be added, so Tick can try again later.
    /// </summary>
    private static bool Mark(LegendHome home, string name)
    {
        Minimap map = Minimap.instance;
        if (!Mapped || map == null)
        {
            return false;
        }
        string label = Loc.T("rumour_pin", name);
        if (Saved(map, label) != null)
        {
            Circle(map, home);
            return true;
        }
        Minimap.PinData pin = map.AddPin(home.At, Minimap.PinType.Boss, label, true, false, 0L, default(PlatformUserID));
        if (pin == null)
        {
            return false;
        }
        pin.m_doubleSize = true;
        Circle(map, home);
        Plugin.Log.LogInfo("Legendary rumours: a search circle " + Mathf.RoundToInt(home.Reach * 2f).ToString() + " m across was put on this character's map around " + home.At.ToString("F0") + ".");
        return true;
    }

    /// <summary>
    /// Finds a saved pin with an exact label match by reading the map's private pin list. Returns
    /// null if that field could not be reached.
    /// </summary>
    private static Minimap.PinData Saved(Minimap map, string pin)
    {
        List<Minimap.PinData> pins = Pins != null ? Pins(map) : null;
        if (pins == null)
        {
            return null;
        }
        foreach (Minimap.PinData data in pins)
        {
            if (data != null && data.m_save && data.m_name == pin)
            {
                return data;
            }
        }
        return null;
    }

    /// <summary>
    /// Adds the circle once per legend. A cached circle is kept while it is still in the map's pin
    /// list, or when that list cannot be read; otherwise a new one is made. The circle is as wide
    /// as the search area, 1400 m for a reach of 700.
    /// </summary>
    private static void Circle(Minimap map, LegendHome home)
    {
        Minimap.PinData area;
        if (Areas.TryGetValue(home.Id, out area) && area != null)
        {
            List<Minimap.PinData> pins = Pins != null ? Pins(map) : null;
            if (pins == null || pins.Contains(area))
            {
                return;
            }
        }
        Minimap.PinData circle = map.AddPin(home.At, Minimap.PinType.EventArea, "", false, false, 0L, default(PlatformUserID));
        if (circle != null)
        {
            circle.m_worldSize = home.Reach * 2f;
            Areas[home.Id] = circle;
        }
    }

    /// <summary>
    /// For each legend with a home, brings its saved pin to the double-size, zero-world-size look.
    /// When the look changes, its UI object is destroyed and the reference cleared. The circle is
    /// then made sure of. If the player removed the pin, its circle is removed and forgotten too.
    /// </summary>
    private static void Refresh()
    {
        Minimap map = Minimap.instance;
        if (!Mapped || map == null || Pins == null)
        {
            return;
        }
        foreach (Legend legend in SupporterLegendaries.All)
        {
            LegendHome home;
            if (legend == null || string.IsNullOrEmpty(legend.Id) || !Homes.TryGetValue(legend.Id, out home) || home == null)
            {
                continue;
            }
            Minimap.PinData pin = Saved(map, Loc.T("rumour_pin", SupporterLegendaries.NameOf(legend)));
            if (pin != null)
            {
                if (!pin.m_doubleSize || pin.m_worldSize > 0f)
                {
                    pin.m_doubleSize = true;
                    pin.m_worldSize = 0f;
                    if (pin.m_uiElement != null)
                    {
                        UnityEngine.Object.Destroy(pin.m_uiElement.gameObject);
                        pin.m_uiElement = null;
                    }
                }
                Circle(map, home);
            }
            else
            {
                Minimap.PinData area;
                if (Areas.TryGetValue(legend.Id, out area))
                {
                    if (area != null)
                    {
                        map.RemovePin(area);
                    }
                    Areas.Remove(legend.Id);
                }
            }
        }
    }

    /// <summary>
    /// Weight multiplier for a legend drop at a place. Boss and mini-boss sources are left at 1.
    /// Inside the home circle it is Favour. Outside, it is LegendFinds.Outside when that is below
    /// 1, otherwise 1. When Outside is below 1 the homes are used even if rumours are off.
    /// </summary>
    internal static float Pull(Legend legend, LegendDrop drop, Vector3 at)
    {
        if (legend == null || drop == null || Fixed(drop.Source))
        {
            return 1f;
        }
        float outside = LegendFinds.Outside;
        bool shrinks = outside < 1f;
        if (!shrinks && !On)
        {
            return 1f;
        }
        LegendHome home = Home(legend);
        if (home == null)
        {
            return 1f;
        }
        if (Utils.DistanceXZ(home.At, at) <= home.Reach)
        {
            return Favour;
        }
        if (!shrinks)
        {
            return 1f;
        }
        return outside;
    }

    /// <summary>
    /// True when the place is within the legend's home circle; false when the legend has no home.
    /// </summary>
    internal static bool Inside(Legend legend, Vector3 at)
    {
        LegendHome home = Home(legend);
        return home != null && Utils.DistanceXZ(home.At, at) <= home.Reach;
    }

    internal static float InsideFavour
    {
        get { return Favour; }
    }

    /// <summary>
    /// A source counts as known only when it has both a biome and a kind.
    /// </summary>
    internal static bool Known(string source)
    {
        return !string.IsNullOrEmpty(source) && Lands.ContainsKey(source) && Kinds.ContainsKey(source);
    }

    internal static string KindOf(string source)
    {
        string kind;
        if (source == null || !Kinds.TryGetValue(source, out kind))
        {
            return "";
        }
        return kind;
    }

    internal static Heightmap.Biome LandOf(string source)
    {
        Heightmap.Biome land;
        if (source == null || !Lands.TryGetValue(source, out land))
        {
            return Heightmap.Biome.None;
        }
        return land;
    }

    /// <summary>
    /// Boss and mini-boss sources are fixed, so they are never picked as homes and get no Pull
    /// weighting.
    /// </summary>
    internal static bool Fixed(string source)
    {
        string kind = KindOf(source);
        return kind == "boss" || kind == "mini_boss";
    }

    /// <summary>
    /// Progression tier of a biome, 1 to 7. Ocean counts as Swamp, and DeepNorth as AshLands.
    /// Unlisted biomes give 0.
    /// </summary>
    internal static int LandTier(Heightmap.Biome land)
    {
        switch (land)
        {
            case Heightmap.Biome.Meadows:
                return 1;
            case Heightmap.Biome.BlackForest:
                return 2;
            case Heightmap.Biome.Swamp:
            case Heightmap.Biome.Ocean:
                return 3;
            case Heightmap.Biome.Mountain:
                return 4;
            case Heightmap.Biome.Plains:
                return 5;
            case Heightmap.Biome.Mistlands:
                return 6;
            case Heightmap.Biome.AshLands:
            case Heightmap.Biome.DeepNorth:
                return 7;
            default:
                return 0;
        }
    }

    /// <summary>
    /// Reads the legend's tier from words in its tier name. "deep north" is checked first and gives
    /// HardestTier. The other words are checked from the end of TierWords, so the hardest match
    /// wins: a name with "mistlands" gives 6.
    /// </summary>
    internal static int TierOf(Legend legend)
    {
        string tier = legend != null && legend.Tier != null ? legend.Tier.Name : null;
        if (string.IsNullOrEmpty(tier))
        {
            return 0;
        }
        string lower = tier.ToLowerInvariant();
        if (lower.Contains("deep north"))
        {
            return HardestTier;
        }
        for (int i = TierWords.Length - 1; i >= 0; i--)
        {
            if (lower.Contains(TierWords[i]))
            {
                return i + 1;
            }
        }
        return 0;
    }

    /// <summary>
    /// Difficulty of a source: biome tier plus kind bonus, plus stars for creatures only, capped at
    /// 7. For example, a 2-star Fenring is 4+1+2 = 7, and the sunken crypt chest is 3+1 = 4
    /// whatever its stars. A source with no biome returns 0 before StartsWith, so null never
    /// reaches it.
    /// </summary>
    internal static int Difficulty(string source, int stars)
    {
        int tier = LandTier(LandOf(source));
        if (tier == 0)
        {
            return 0;
        }
        int bonus;
        if (!KindBonus.TryGetValue(KindOf(source), out bonus))
        {
            bonus = 0;
        }
        bool creature = !source.StartsWith("TreasureChest_", StringComparison.Ordinal);
        return Mathf.Min(tier + bonus + (creature ? Mathf.Max(0, stars) : 0), HardestTier);
    }

    /// <summary>
    /// Hard drops are elite, dungeon, boss-kind or starred creature sources; chest stars do not
    /// count.
    /// </summary>
    internal static bool Hard(LegendDrop drop)
    {
        if (drop == null)
        {
            return false;
        }
        string kind = KindOf(drop.Source);
        return kind == "elite" || kind == "dungeon" || kind == "mini_boss" || kind == "boss" || (!drop.Chest && drop.Stars > 0);
    }

    /// <summary>
    /// Decides whether a drop source may carry a legend. Unknown tiers or sources are let through.
    /// From tier 3 up, sources in biomes below tier 3 are refused. Otherwise the source's
    /// difficulty must reach the legend's tier: for a tier 6 legend, a Wraith (3+1 = 4) is refused
    /// and a 2-star Wraith (6) is allowed.
    /// </summary>
    internal static bool Allowed(Legend legend, LegendDrop drop)
    {
        int tier = TierOf(legend);
        if (tier == 0 || drop == null || !Known(drop.Source))
        {
            return true;
        }
        if (tier >= 3 && LandTier(LandOf(drop.Source)) < 3)
        {
            return false;
        }
        return Difficulty(drop.Source, drop.Stars) >= tier;
    }

    /// <summary>
    /// Maps each saga stone's label prefix to its biome, for matching the labels StoneLine is
    /// given.
    /// </summary>
    private static Dictionary<string, Heightmap.Biome> StonePrefixes()
    {
        if (_stones != null)
        {
            return _stones;
        }
        _stones = new Dictionary<string, Heightmap.Biome>(StringComparer.Ordinal);
        foreach (Saga.Stone stone in Saga.Stones)
        {
            if (stone != null && !string.IsNullOrEmpty(stone.Prefab))
            {
                _stones["MP_Saga_" + stone.Prefab + "_"] = stone.Biome;
            }
        }
        return _stones;
    }

    /// <summary>
    /// A stone speaks for legends in its own biome. A Mountain stone also speaks for legends in
    /// biomes that have no stone of their own.
    /// </summary>
    private static bool Carries(Heightmap.Biome stone, Heightmap.Biome home)
    {
        if (home == stone)
        {
            return true;
        }
        if (stone != Heightmap.Biome.Mountain)
        {
            return false;
        }
        foreach (Saga.Stone other in Saga.Stones)
        {
            if (other != null && other.Biome == home)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Rumour line for a saga stone. It finds the stone's biome from the label prefix, taking the
    /// first match in the dictionary's order, then names the nearest legend that stone speaks for.
    /// Returns an empty string when off, or when there is no match or no home.
    /// </summary>
    internal static string StoneLine(Vector3 at, string label)
    {
        if (!On || string.IsNullOrEmpty(label))
        {
            return "";
        }
        Heightmap.Biome stoneLand = Heightmap.Biome.None;
        foreach (KeyValuePair<string, Heightmap.Biome> prefix in StonePrefixes())
        {
            if (label.StartsWith(prefix.Key, StringComparison.Ordinal))
            {
                stoneLand = prefix.Value;
                break;
            }
        }
        if (stoneLand == Heightmap.Biome.None)
        {
            return "";
        }
        Legend legend = Nearest(at, stoneLand);
        if (legend == null)
        {
            return "";
        }
        LegendHome home = Home(legend);
        if (home == null)
        {
            return "";
        }
        return Loc.T("rumour_stone_line", SupporterLegendaries.NameOf(legend), WhereFrom(home, at), Place(home));
    }

    /// <summary>
    /// Calls Home for every legend, so the first call can dig many homes at once, unlike the
    /// one-per-tick limit in Tick.
    /// </summary>
    private static Legend Nearest(Vector3 at, Heightmap.Biome stoneLand)
    {
        Legend nearest = null;
        float best = float.MaxValue;
        foreach (Legend legend in SupporterLegendaries.All)
        {
            LegendHome home = Home(legend);
            if (home != null && Carries(stoneLand, home.Land))
            {
                float distance = Utils.DistanceXZ(home.At, at);
                if (distance < best)
                {
                    best = distance;
                    nearest = legend;
                }
            }
        }
        return nearest;
    }

    /// <summary>
    /// Order matches QuarterOf: index 0 is north and the order goes clockwise.
    /// </summary>
    private static readonly string[] Quarters = new string[] { "north", "northeast", "east", "southeast", "south", "southwest", "west", "northwest" };

    private static readonly string[] Bands = new string[] { "inner", "middle", "outer" };

    /// <summary>
    /// Localisation key part for each source. Being listed here is also required for Pick to choose
    /// a source.
    /// </summary>
    private static readonly Dictionary<string, string> Places = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        { "TreasureChest_mountains", "tower" },
        { "TreasureChest_mountaincave", "cave" },
        { "Fenring", "fenring" },
        { "Fenring_Cultist", "cultist" },
        { "TreasureChest_sunkencrypt", "crypt" },
        { "Wraith", "wraith" },
        { "Draugr_Elite", "draugr" },
        { "GoblinBrute", "berserker" },
        { "TreasureChest_dvergr_loose_stone", "dig" },
        { "TreasureChest_dvergrtown", "hall" },
        { "TreasureChest_dvergrtower", "watchtower" },
        { "DvergerMage", "mage" },
        { "DvergerMageFire", "mage" },
        { "SeekerBrute", "seeker" },
        { "TreasureChest_charredfortress", "fortress" },
        { "TreasureChest_ashland_stone", "ashstone" },
        { "Morgen", "morgen" },
        { "Charred_Melee", "charred" },
        { "Charred_Archer", "archer" },
        { "Charred_Twitcher", "twitcher" },
        { "Charred_Mage", "warlock" },
        { "FallenValkyrie", "valkyrie" },
        { "BonemawSerpent", "bonemaw" },
        { "TreasureChest_deepnorth_village", "village" },
        { "GoblinShaman", "shaman" },
        { "TreasureChest_heath", "heath" },
        { "SeekerQueen", "queen" },
        { "DvergerMageIce", "mage" },
        { "DvergerMageSupport", "mage" },
        { "Charred_Melee_Dyrnwyn", "lord" },
        { "Fader", "fader" },
        { "MP_RedOne", "redone" },
        { "MP_Ulfarr", "ulfarr" },
        { "TreasureChest_morkhalla", "morkhalla" },
        { "DvergerDeepNorth", "dvergr_north" },
        { "GoblinDeepNorth", "fuling_north" }
    };

    /// <summary>
    /// Biome of each source; Dig searches for this biome and LandTier rates it.
    /// </summary>
    private static readonly Dictionary<string, Heightmap.Biome> Lands = new Dictionary<string, Heightmap.Biome>(StringComparer.Ordinal)
    {
        { "TreasureChest_mountains", Heightmap.Biome.Mountain },
        { "TreasureChest_mountaincave", Heightmap.Biome.Mountain },
        { "Fenring", Heightmap.Biome.Mountain },
        { "Fenring_Cultist", Heightmap.Biome.Mountain },
        { "TreasureChest_sunkencrypt", Heightmap.Biome.Swamp },
        { "Wraith", Heightmap.Biome.Swamp },
        { "Draugr_Elite", Heightmap.Biome.Swamp },
        { "GoblinBrute", Heightmap.Biome.Plains },
        { "TreasureChest_dvergr_loose_stone", Heightmap.Biome.Mistlands },
        { "TreasureChest_dvergrtown", Heightmap.Biome.Mistlands },
        { "TreasureChest_dvergrtower", Heightmap.Biome.Mistlands },
        { "DvergerMage", Heightmap.Biome.Mistlands },
        { "DvergerMageFire", Heightmap.Biome.Mistlands },
        { "SeekerBrute", Heightmap.Biome.Mistlands },
        { "TreasureChest_charredfortress", Heightmap.Biome.AshLands },
        { "TreasureChest_ashland_stone", Heightmap.Biome.AshLands },
        { "Morgen", Heightmap.Biome.AshLands },
        { "Charred_Melee", Heightmap.Biome.AshLands },
        { "Charred_Archer", Heightmap.Biome.AshLands },
        { "Charred_Twitcher", Heightmap.Biome.AshLands },
        { "Charred_Mage", Heightmap.Biome.AshLands },
        { "FallenValkyrie", Heightmap.Biome.AshLands },
        { "BonemawSerpent", Heightmap.Biome.AshLands },
        { "TreasureChest_deepnorth_village", Heightmap.Biome.DeepNorth },
        { "GoblinShaman", Heightmap.Biome.Plains },
        { "TreasureChest_heath", Heightmap.Biome.Plains },
        { "SeekerQueen", Heightmap.Biome.Mistlands },
        { "DvergerMageIce", Heightmap.Biome.Mistlands },
        { "DvergerMageSupport", Heightmap.Biome.Mistlands },
        { "Charred_Melee_Dyrnwyn", Heightmap.Biome.AshLands },
        { "Fader", Heightmap.Biome.AshLands },
        { "MP_RedOne", Heightmap.Biome.AshLands },
        { "MP_Ulfarr", Heightmap.Biome.Mountain },
        { "TreasureChest_morkhalla", Heightmap.Biome.DeepNorth },
        { "DvergerDeepNorth", Heightmap.Biome.DeepNorth },
        { "GoblinDeepNorth", Heightmap.Biome.DeepNorth }
    };

    /// <summary>
    /// Kind of each source, used for the difficulty bonus and the fixed and hard checks.
    /// </summary>
    private static readonly Dictionary<string, string> Kinds = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        { "TreasureChest_mountains", "ruin" },
        { "TreasureChest_mountaincave", "dungeon" },
        { "Fenring", "elite" },
        { "Fenring_Cultist", "elite" },
        { "TreasureChest_sunkencrypt", "dungeon" },
        { "Wraith", "elite" },
        { "Draugr_Elite", "elite" },
        { "GoblinBrute", "elite" },
        { "TreasureChest_dvergr_loose_stone", "ruin" },
        { "TreasureChest_dvergrtown", "dungeon" },
        { "TreasureChest_dvergrtower", "dungeon" },
        { "DvergerMage", "elite" },
        { "DvergerMageFire", "elite" },
        { "SeekerBrute", "elite" },
        { "TreasureChest_charredfortress", "dungeon" },
        { "TreasureChest_ashland_stone", "ruin" },
        { "Morgen", "elite" },
        { "Charred_Melee", "creature" },
        { "Charred_Archer", "creature" },
        { "Charred_Twitcher", "creature" },
        { "Charred_Mage", "elite" },
        { "FallenValkyrie", "elite" },
        { "BonemawSerpent", "elite" },
        { "TreasureChest_deepnorth_village", "ruin" },
        { "GoblinShaman", "elite" },
        { "TreasureChest_heath", "ruin" },
        { "SeekerQueen", "boss" },
        { "DvergerMageIce", "elite" },
        { "DvergerMageSupport", "elite" },
        { "Charred_Melee_Dyrnwyn", "mini_boss" },
        { "Fader", "boss" },
        { "MP_RedOne", "boss" },
        { "MP_Ulfarr", "boss" },
        { "TreasureChest_morkhalla", "dungeon" },
        { "DvergerDeepNorth", "elite" },
        { "GoblinDeepNorth", "creature" }
    };

    private static readonly Dictionary<string, int> KindBonus = new Dictionary<string, int>(StringComparer.Ordinal)
    {
        { "creature", 0 },
        { "ruin", 0 },
        { "elite", 1 },
        { "dungeon", 1 },
        { "mini_boss", 2 },
        { "boss", 3 }
    };

    /// <summary>
    /// Index i matches LandTier i + 1, so TierOf and LandTier use the same scale.
    /// </summary>
    private static readonly string[] TierWords = new string[] { "meadows", "black forest", "swamp", "mountain", "plains", "mistlands", "ashlands" };

    /// <summary>
    /// Accessor for the map's private pin list; it may be null, and every use checks that.
    /// </summary>
    private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> Pins = SafeAccess.FieldRef<Minimap, List<Minimap.PinData>>("m_pins");

    /// <summary>
    /// Cached homes by legend id, including null for legends that have no home.
    /// </summary>
    private static readonly Dictionary<string, LegendHome> Homes = new Dictionary<string, LegendHome>(StringComparer.Ordinal);

    /// <summary>
    /// Legend ids whose rumour was handled this session, plus those with no home.
    /// </summary>
    private static readonly HashSet<string> Told = new HashSet<string>(StringComparer.Ordinal);

    private static readonly HashSet<string> Pinned = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>
    /// Circle pin for each legend id, kept so it is added once and can be removed along with its
    /// pin.
    /// </summary>
    private static readonly Dictionary<string, Minimap.PinData> Areas = new Dictionary<string, Minimap.PinData>(StringComparer.Ordinal);
}
