/*
 * Keeps a host-side record of the mod's village locations, each with growth points, and turns
 * those points into levels of extra pieces and villagers built around the village's trader. On the
 * host, ServerTick loads the per-world text record, scans placed locations for new villages, adds
 * points once per game day and looks at one village near a player per tick, queueing pieces that
 * PlaceSome then makes within a few milliseconds per call. Clients ask the host for a list over a
 * routed message, keep it as Known entries and draw map pins from it, while news travels the other
 * way as language keys resolved on the receiving machine. The villages console command is packed
 * wherever it is typed and carried out by OnCommand on the host, which accepts only the host
 * itself or an admin.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace MidgardPlus.Content;

/// <summary>
///     Villages that live. The host finds the mod's villages in the world and counts the days each one has stood, and
///     every few days it grows a level, up to five. The pieces of a level are put up around the village's trader the
///     first time a player comes near enough to see them, spread over frames so the server does not lag. The save keeps
///     the points and the last day each village was counted. Clients ask the host for the list and draw it on the map,
///     and an admin can steer a village with the villages console command.
/// </summary>
internal static class VillageLife
{
    /// <summary>One settlement standing in the world, remembered so it grows the same way every time it is visited.</summary>
    internal sealed class Place
    {
        /// <summary>
        /// The location's position; its rounded x and z also form the village's key, so the height
        /// never affects which entry a location maps to.
        /// </summary>
        public Vector3 Centre;
        public bool Start;
        public int Clan;
        /// <summary>
        /// Growth points; the level is Points divided by Days, so with 3 days per level 7.5 points
        /// is level 2. Every writer in this class keeps it between 0 and MaxLevel * Days.
        /// </summary>
        public float Points;
        /// <summary>
        /// The game day the points were last brought up to; Grow adds the gap between it and today.
        /// </summary>
        public int LastDay;
        /// <summary>
        /// The day TradeGain counts for; a trade on any other day starts TradeGain over at zero.
        /// </summary>
        public int TradeDay = -1;
        public float TradeGain;
        /// <summary>
        /// In network seconds; the list sends only the seconds still left, and the rest verb sets
        /// it to zero.
        /// </summary>
        public double RestUntil;
        public int RaidDay = -1;
        public bool Banner;
        /// <summary>
        /// Time.time before which Visit does not look at this village again; zero makes it eligible
        /// on the next tick.
        /// </summary>
        public float NextLook;
        /// <summary>
        /// The level Look last built to, -1 until the first look, so Visit keeps returning until it
        /// matches the target level.
        /// </summary>
        public int Built = -1;
        /// <summary>
        /// Set after the missing-trader message is logged, so that message appears once per village
        /// per session.
        /// </summary>
        public bool Warned;
        /// <summary>
        /// Set once Resettle has run against loaded ground, so pieces are set on the ground at most
        /// once per session.
        /// </summary>
        public bool Settled;
        public int DressSig = -1;
        public int WallDay = -1;
        public int Tier = -1;
        public int ThreatBy;
        public int ThreatDay = -1;
        public float Tribute;
        public readonly float[] Influence = new float[6];
        public int TributeUntil = -1;
        public float AttackBase;
        public bool Turned;
        public float TurnedAt;
        public readonly List<Helper> Helpers = new();
        public int Coast = -1;
    }

    /// <summary>
    /// Stored in Place.Helpers; nothing in this class reads or writes its fields.
    /// </summary>
    internal sealed class Helper
    {
        public string Key;
        public string Name;
        public int Side;
        public float Points;
    }

    /// <summary>
    ///     One village this player has been shown. Arrived from the host over a routed message, never read from a save.
    /// </summary>
    internal sealed class Known
    {
        public Vector3 Centre;
        public int Clan;
        public int Level;
        public bool Start;
        public float Points;
        /// <summary>
        /// Local Time.time at which the rest ends, made from the seconds the host sent plus the
        /// time the list arrived.
        /// </summary>
        public float RestUntil;
        /// <summary>
        /// Filled by DrawPins from the centre the first time the pin is drawn.
        /// </summary>
        public string Key;
        public int ThreatBy;
        public float Defence;
        public float Attack;
        public float Mine;
        public int TributeDays;

        // True only for a capital's own pin.
        public bool Capital;
        public bool War;
    }

    /// <summary>The level a piece was put up for, written on the piece itself so it survives a restart.</summary>
    internal const string AddKey = "MP_VillageAdd";

    /// <summary>
    /// Routed message names; both ends must register the same strings for news, list asks, lists
    /// and console commands to arrive.
    /// </summary>
    internal const string NewsRpc = "MidgardPlus_VillageNews";
    internal const string ListAskRpc = "MidgardPlus_VillageListAsk";
    internal const string ListRpc = "MidgardPlus_VillageList";
    internal const string CommandRpc = "MidgardPlus_VillageCommand";

    // The kinds of news line: a top-left message, a centred one, a centred one that pays coins, and a console line.
    internal const int Top = 0;
    internal const int Centre = 1;
    internal const int Coins = 2;
    internal const int Line = 3;

    /// <summary>
    /// Version number written first in every news and list package; a package starting with another
    /// number is dropped whole.
    /// </summary>
    private const int Wire = 1;
    /// <summary>
    /// Ranges are distances on the ground plane in world units; the Every values are intervals in
    /// seconds of Time.time.
    /// </summary>
    private const float VisitRange = 70f;
    private const float LookEvery = 20f;
    private const float SettleRange = 40f;
    private const float ScanEvery = 60f;
    private const float TickEvery = 5f;
    internal const float NewsRange = 200f;
    /// <summary>
    /// Each trade adds 0.1 points and a village stops taking them once TradeGain reaches 1 on a
    /// day, so trades add roughly a third of a level a day at the default 3 days.
    /// </summary>
    private const float TradeStep = 0.1f;
    private const float TradeCap = 1f;
    private const float AskEvery = 20f;
    private const float PinEvery = 5f;
    private const float CommandReach = 300f;

    /// <summary>A piece waiting to be put up.</summary>
    private sealed class Order
    {
        public GameObject Prefab;
        public Vector3 At;
        public Quaternion Turn;
        public int Level;
        public Action<ZDO> Then;
    }

    /// <summary>One piece of a level, placed relative to the village's trader.</summary>
    private readonly struct Item
    {
        public readonly string Prefab;
        public readonly float X;
        public readonly float Z;
        public readonly float Yaw;

        public Item(string prefab, float x, float z, float yaw)
        {
            Prefab = prefab;
            X = x;
            Z = z;
            Yaw = yaw;
        }
    }

    /// <summary>
    /// Hands the console words to Command, which runs on whichever machine typed them.
    /// </summary>
    private sealed class VillageCommand : ConsoleCommand
    {
        public override string Name => "villages";

        public override string Help => Loc.T("villages_cmd_help");

        public override void Run(string[] args)
        {
            Command(args);
        }
    }

    internal const int MaxLevel = 5;

    /// <summary>
    /// Settings shared from the host; while either is null, GrowthOn treats growth as off and Days
    /// falls back to 3.
    /// </summary>
    internal static Synced<bool> Growth;
    internal static Synced<int> GrowthDays;

    /// <summary>
    /// The order of this list is the order villages are sent to clients, and only the first 400 are
    /// sent.
    /// </summary>
    private static readonly List<Place> Places = new();

    /// <summary>The villages themselves, keyed by where they stand.</summary>
    private static readonly Dictionary<string, Place> ByKey =
        new(StringComparer.Ordinal);

    /// <summary>
    /// The ZoneSystem and World the cached zones and loaded record belong to; a different instance
    /// forces the cache to be rebuilt.
    /// </summary>
    private static ZoneSystem _zonesOf;
    private static World _loadedFor;

    /// <summary>
    /// Milliseconds PlaceSome may spend per call; one order is always made per call, even when it
    /// alone takes longer.
    /// </summary>
    private const double PlaceBudgetMs = 4.0;

    private static bool _placeWarned;
    /// <summary>
    /// The record file of the loaded world; while it is null or empty, Save writes nothing and
    /// ServerTick stops after loading.
    /// </summary>
    private static string _path;

    private static float _nextTick;
    private static float _nextScan;
    /// <summary>
    /// The day Grow last ran, so its loop runs once per game day.
    /// </summary>
    private static int _lastDay = -1;

    // The days per level the host last said, for the client's own count.
    private static int _days = 3;
    /// <summary>
    /// Stable hashes of the trader and banner prefab names, worked out on first use; zero means not
    /// yet worked out.
    /// </summary>
    private static int _traderHash;
    private static int _bannerHash;

    /// <summary>The villages the host has told this machine of.</summary>
    private static readonly List<Known> Heard = new();

    /// <summary>When each peer last asked, so one cannot ask in a loop and read the whole world each time.</summary>
    private static readonly Dictionary<long, float> ListAsked = new();

    private static float _nextAsk;
    private static float _nextPins;

    /// <summary>Prefabs already found missing, so each is logged once.</summary>
    private static readonly HashSet<string> MissingPrefabs =
        new(StringComparer.Ordinal);

    /// <summary>The constructions still waiting their turn, spread over frames so a busy village never lags the server.</summary>
    private static readonly Queue<Order> Orders = new();

    /// <summary>
    /// Milliseconds per Stopwatch tick; with a frequency of 10,000,000 ticks a second each tick is
    /// 0.0001 ms.
    /// </summary>
    private static double TicksToMs => 1000.0 / Stopwatch.Frequency;

    /// <summary>The pin each village has been given, so it is moved or removed rather than piled up.</summary>
    private static readonly Dictionary<string, Minimap.PinData> Pins =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Found through SafeAccess by method name and parameter type; while it is null, DrawPins shows
    /// villages without checking exploration.
    /// </summary>
    private static readonly Func<Minimap, Vector3, bool> Explored =
        SafeAccess.Call<Func<Minimap, Vector3, bool>>(typeof(Minimap), "IsExplored", new[] { typeof(Vector3) });

    /// <summary>The pieces each level adds, by level; level 4 is the extra house.</summary>
    private static readonly Item[][] Levels =
    {
        new Item[0],
        new[]
        {
            new Item("piece_cookingstation", 0f, 0f, 0f),
            new Item("piece_table", -6.5f, 1f, 0f),
            new Item("piece_chair", -6.5f, -0.1f, 0f),
            new Item("piece_chair", -6.5f, 2.1f, 180f)
        },
        new[]
        {
            new Item("piece_table", 8.5f, 2.5f, 90f),
            new Item("piece_banner01", 8.5f, 0.6f, 270f),
            new Item("piece_banner01", 8.5f, 4.4f, 270f)
        },
        new[]
        {
            new Item("piece_workbench_ext1", 6.2f, 6.6f, 0f),
            new Item("piece_workbench_ext2", 2.8f, 4.6f, 0f)
        },
        new Item[0],
        new[]
        {
            new Item("piece_beehive", -12.5f, 2.5f, 0f),
            new Item("piece_banner01", -2.4f, -8.6f, 0f),
            new Item("piece_banner01", 2.4f, -8.6f, 0f)
        }
    };

    /// <summary>
    /// The hut's offset in the trader's frame, used for the height of the level-4 plan; BannerSpot
    /// is where the banner stands, turned to face back across the village.
    /// </summary>
    private static readonly Vector3 NewHouse = new(9f, 0f, 10f);
    private static readonly Vector3 BannerSpot = new(1.8f, 0f, 9.4f);

    /// <summary>
    /// Indexed by faction number and saved as c lines; only an index FactionBook.Valid accepts is
    /// read back.
    /// </summary>
    internal static readonly string[] Capitals = new string[6];
    /// <summary>
    /// Minus one means no war day, and then no w line is saved.
    /// </summary>
    internal static int WarDay = -1;

    /// <summary>The objects read around a village, shared between the methods that read them.</summary>
    private static readonly List<ZDO> Sector = new();

    /// <summary>The zones that hold a village, found once from the location list.</summary>
    private static readonly List<Vector2s> VillageZones = new();

    /// <summary>
    /// The location count the zone cache was built from; minus one forces a rebuild.
    /// </summary>
    private static int _zonesSeen = -1;

    /// <summary>
    /// Scratch collections reused on each DrawPins call; PinsGone exists because Pins cannot lose
    /// keys while its keys are being enumerated.
    /// </summary>
    private static readonly HashSet<string> PinsSeen =
        new(StringComparer.Ordinal);

    private static readonly List<string> PinsGone = new();

    // The words each pin last showed, so they are made once. _pinLabelsIn is the language they were made in, and a
    // change of language throws them away.
    private static readonly Dictionary<int, string> PinLabels = new();
    private static string _pinLabelsIn;

    /// <summary>
    /// Command refuses any other first word before anything is sent to the host.
    /// </summary>
    private static readonly string[] Verbs =
    {
        "list", "grow", "shrink", "flip", "raid", "rest", "give", "threat", "resolve", "turn", "war", "capitals", "tiers"
    };

    /// <summary>
    /// Guards the console command so it is added once per session even if RegisterCommand is called
    /// again.
    /// </summary>
    private static bool _commandAdded;

    // A piece that sits further than these above or below the ground is set back on it.
    private const float SunkGap = 0.3f;
    /// <summary>
    /// A floating piece must hang more than this above the ground before it is dropped, a sunken
    /// one more than SunkGap below.
    /// </summary>
    private const float FloatGap = 0.5f;
    /// <summary>
    /// The lift worked out for each prefab name, zero included, so each prefab's colliders are read
    /// only once.
    /// </summary>
    private static readonly Dictionary<string, float> Lifts =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Name prefixes of the pieces that get a lift; every other prefab gets zero.
    /// </summary>
    private static readonly string[] Standing = { "piece_groundtorch", "piece_brazierfloor" };

    /// <summary>
    /// The layers that count as solid when finding a piece's bottom and when checking the space
    /// beneath it.
    /// </summary>
    private static readonly int UnderMask =
        LayerMask.GetMask("piece", "piece_nonsolid", "Default", "static_solid", "Default_small", "vehicle");

    /// <summary>
    /// Growth needs both the synced setting and villages themselves to be on.
    /// </summary>
    internal static bool GrowthOn => Growth is { Value: true } && Village.On;

    /// <summary>The days a village takes per level, 3 unless the host changed it.</summary>
    internal static int Days => Mathf.Clamp(GrowthDays is { Value: var value } ? value : 3, 1, 30);

    /// <summary>
    /// Set from the list package the host sends; zero until one arrives.
    /// </summary>
    internal static int MyOath { get; private set; }

    /// <summary>Whether any feature that needs the villages is on.</summary>
    internal static bool Wanted =>
        Village.On &&
        (GrowthOn || Oaths.On || SettlementSiege.AssaultsOn || SettlementSiege.RaidsOn ||
         VillageTalk.On || FactionBook.MoreOn ||
         FactionWar.On || VillageTiers.On);

    /// <summary>
    /// The banner is wanted by fewer features than Wanted; talk, tiers and the extra factions alone
    /// do not call for it.
    /// </summary>
    private static bool BannerWanted => Village.On && (GrowthOn || Oaths.On || SettlementSiege.AssaultsOn || FactionWar.On);

    private static int TraderHash => _traderHash == 0
        ? _traderHash = "MP_VillageTrader".GetStableHashCode()
        : _traderHash;

    private static int BannerHash => _bannerHash == 0
        ? _bannerHash = "MP_VillageBanner".GetStableHashCode()
        : _bannerHash;

    /// <summary>
    /// These hand out the live lists themselves, so callers see every later change and must not
    /// modify them carelessly.
    /// </summary>
    internal static IEnumerable<Place> All => Places;

    internal static List<Place> List => Places;

    internal static IEnumerable<Known> HeardAll => Heard;

    internal static bool CapitalsHeard { get; private set; }

    internal static List<Known> HeardNow => Heard;

    /// <summary>Everything that belongs to the world a visit built, cleared by the world reset.</summary>
    internal static void Reset()
    {
        // Queued pieces are made first so nothing waits in the queue for a world that is being
        // left.
        PlaceAll();
        Places.Clear();
        ByKey.Clear();
        Heard.Clear();
        ListAsked.Clear();
        Sector.Clear();
        ClearPins();
        // With _path null, EnsureLoaded reads the record again on the next use even for the same
        // world.
        _path = null;
        _nextTick = 0f;
        _nextScan = 0f;
        _lastDay = -1;
        _nextAsk = 0f;
        _nextPins = 0f;
        for (var a = 0; a < Capitals.Length; a++) Capitals[a] = null;
        CapitalsHeard = false;
        MyOath = 0;
        WarDay = -1;
    }

    /// <summary>
    /// All registrations share one try, so a throw from one skips every registration after it.
    /// </summary>
    internal static void RegisterRpcs()
    {
        ZRoutedRpc rpc = ZRoutedRpc.instance;
        if (rpc == null) return;
        try
        {
            rpc.Register<ZPackage>(NewsRpc, OnNews);
            rpc.Register<ZPackage>(ListAskRpc, OnListAsk);
            rpc.Register<ZPackage>(ListRpc, OnList);
            rpc.Register<ZPackage>(CommandRpc, OnCommand);
            rpc.Register<ZPackage>(VillageTrade.Rpc, VillageTrade.OnTraded);
            rpc.Register<ZPackage>("MidgardPlus_OathAsk", Oaths.OnAsk);
            rpc.Register<ZPackage>("MidgardPlus_OathResult", Oaths.OnResult);
            rpc.Register<ZPackage>("MidgardPlus_SettlementCall", SettlementSiege.OnCall);
            FactionWar.RegisterRpcs(rpc);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("The living villages could not set up their messages this session, " +
                                  "so growth, oaths and settlement sieges only work for the host: " + e.Message);
        }
    }

    /// <summary>
    ///     The verbs the console takes.
    /// </summary>
    internal static void RegisterCommand()
    {
        if (_commandAdded) return;
        _commandAdded = true;
        try
        {
            CommandManager.Instance.AddConsoleCommand(new VillageCommand());
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Could not add the villages console command: " + e.Message);
        }
    }

    /// <summary>
    /// Rounds x and z to whole units, so a centre of (10.4, 5, -3.6) gives the key "10,-4".
    /// </summary>
    private static string KeyOf(Vector3 at)
    {
        return Mathf.RoundToInt(at.x).ToString(CultureInfo.InvariantCulture) + "," +
               Mathf.RoundToInt(at.z).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns day 0 while there is no environment manager, such as before a world is running.
    /// </summary>
    internal static int Today()
    {
        return EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
    }

    /// <summary>
    /// The small epsilon keeps float error from dropping a level: 8.99999 points at 3 days gives
    /// 2.99999 + 0.0001, which floors to 3. With growth off, every village is level 0.
    /// </summary>
    internal static int LevelOf(Place place)
    {
        if (place == null || !GrowthOn) return 0;
        return Mathf.Clamp(Mathf.FloorToInt(place.Points / Days + 0.0001f), 0, MaxLevel);
    }

    /// <summary>
    /// Clans 1 and 2 are kept as stored, a newer faction only while FactionBook.MoreOn; any other
    /// value falls back to 2 or 1 by SettlementSiege.StartsAshen.
    /// </summary>
    internal static int ClanOf(Place place)
    {
        if (place == null) return 1;
        if (place.Clan == 1 || place.Clan == 2) return place.Clan;
        if (FactionBook.IsNew(place.Clan) && FactionBook.MoreOn) return place.Clan;
        return SettlementSiege.StartsAshen(place) ? 2 : 1;
    }

    /// <summary>
    /// Nearest village within reach on the ground plane, skipping sunk sites; because the test is
    /// &lt;=, a later village at an equal distance replaces an earlier one.
    /// </summary>
    internal static VillageLife.Place Near(Vector3 at, float reach)
    {
        Place found = null;
        var best = reach;
        foreach (Place place in Places)
        {
            float distance = Utils.DistanceXZ(place.Centre, at);
            if (distance <= best && !VillageSite.Sunk(place.Centre))
            {
                best = distance;
                found = place;
            }
        }

        return found;
    }

    /// <summary>
    /// The host's own uid is answered from the local player; any other uid only from a ready peer
    /// whose character belongs to that same uid.
    /// </summary>
    internal static bool PositionOf(long uid, out Vector3 where)
    {
        where = Vector3.zero;
        if (ZNet.instance == null) return false;
        if (uid == ZNet.GetUID())
        {
            Player local = Player.m_localPlayer;
            if (local == null) return false;
            where = local.transform.position;
            return true;
        }

        ZNetPeer peer = ZNet.instance.GetPeer(uid);
        if (peer == null || !peer.IsReady() || peer.m_characterID.IsNone() || peer.m_characterID.UserID != uid ||
            ZDOMan.instance == null) return false;
        ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
        if (zdo == null) return false;
        where = zdo.GetPosition();
        return true;
    }

    /// <summary>Write every village out, so the count survives a restart.</summary>
    internal static void Save()
    {
        // Nothing is written until EnsureLoaded has chosen a file.
        if (string.IsNullOrEmpty(_path)) return;
        try
        {
            // Each village is one line,
            // v|x|z|clan|points|lastday|raidday|restuntil|tradeday|tradegain followed by whatever
            // FactionWar.WriteWar appends; EnsureLoaded reads the same fields by position.
            var lines = new List<string>();
            foreach (Place place in Places)
                lines.Add("v|" + Mathf.RoundToInt(place.Centre.x).ToString(CultureInfo.InvariantCulture) + "|" +
                          Mathf.RoundToInt(place.Centre.z).ToString(CultureInfo.InvariantCulture) + "|" +
                          place.Clan.ToString(CultureInfo.InvariantCulture) + "|" +
                          place.Points.ToString("0.###", CultureInfo.InvariantCulture) + "|" +
                          place.LastDay.ToString(CultureInfo.InvariantCulture) + "|" +
                          place.RaidDay.ToString(CultureInfo.InvariantCulture) + "|" +
                          place.RestUntil.ToString("0", CultureInfo.InvariantCulture) + "|" +
                          place.TradeDay.ToString(CultureInfo.InvariantCulture) + "|" +
                          place.TradeGain.ToString("0.###", CultureInfo.InvariantCulture) +
                          FactionWar.WriteWar(place));
            // Capitals go out as c|index|value lines and the war day as one w line, after all
            // villages.
            for (var i = 0; i < Capitals.Length; i++)
                if (!string.IsNullOrEmpty(Capitals[i]))
                    lines.Add("c|" + i.ToString(CultureInfo.InvariantCulture) + "|" + Capitals[i]);
            if (WarDay >= 0)
                lines.Add("w|" + WarDay.ToString(CultureInfo.InvariantCulture));
            // The whole file is rewritten each time, in UTF-8 without a byte order mark.
            File.WriteAllLines(_path, lines.ToArray(), new UTF8Encoding(false));
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("The living villages could not save their record: " + e.Message);
        }
    }

    /// <summary>Read the count back once per world.</summary>
    private static void EnsureLoaded()
    {
        // Loads at most once per world object; another world with the same file name keeps what is
        // already in memory.
        World world = ZNet.World;
        if (world == null) return;
        if (world == _loadedFor && _path != null) return;
        var file = Path.Combine(Paths.ConfigPath, "midgardplus-villages-" + world.m_name + ".txt");
        _loadedFor = world;
        // The same file under a new World object leaves the in-memory villages as they are.
        if (file == _path) return;
        _path = file;
        // A new file throws away the zone cache, the villages, the war day and the capitals, so
        // nothing from the last world leaks into this one.
        _zonesOf = null;
        _zonesSeen = -1;
        VillageZones.Clear();
        Places.Clear();
        ByKey.Clear();
        _nextScan = 0f;
        _lastDay = -1;
        WarDay = -1;
        for (var i = 0; i < Capitals.Length; i++) Capitals[i] = null;
        try
        {
            // A world with no record simply starts empty; Scan fills it.
            if (!File.Exists(file)) return;
            foreach (var line in File.ReadAllLines(file, Encoding.UTF8))
            {
                var parts = line.Split('|');
                // A capital line is taken only when its index parses and FactionBook.Valid accepts
                // it.
                if (parts.Length >= 3 && parts[0] == "c" &&
                    int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int which) &&
                    FactionBook.Valid(which))
                {
                    Capitals[which] = parts[2];
                    continue;
                }

                if (parts.Length >= 2 && parts[0] == "w")
                {
                    _ = int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int day);
                    WarDay = day;
                    continue;
                }

                // Any other line needs at least ten fields with a v tag, and a village is skipped
                // when its x or z does not parse.
                if (parts.Length < 10 || parts[0] != "v") continue;
                if (!int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int x)) continue;
                if (!int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int z)) continue;
                var place = new Place { Centre = new Vector3(x, 0f, z) };
                // A later field that does not parse becomes 0, since TryParse sets its out value
                // to the default when it fails.
                _ = int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out place.Clan);
                _ = float.TryParse(parts[4], NumberStyles.Float, CultureInfo.InvariantCulture, out place.Points);
                _ = int.TryParse(parts[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out place.LastDay);
                _ = int.TryParse(parts[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out place.RaidDay);
                _ = double.TryParse(parts[7], NumberStyles.Float, CultureInfo.InvariantCulture, out place.RestUntil);
                _ = int.TryParse(parts[8], NumberStyles.Integer, CultureInfo.InvariantCulture, out place.TradeDay);
                _ = float.TryParse(parts[9], NumberStyles.Float, CultureInfo.InvariantCulture, out place.TradeGain);
                // Negative points are raised to zero before the village is kept.
                place.Points = Mathf.Max(0f, place.Points);
                FactionWar.ReadWar(place, parts);
                var key = KeyOf(place.Centre);
                // When two lines round to the same key, the first one read is kept.
                if (ByKey.ContainsKey(key)) continue;
                ByKey[key] = place;
                Places.Add(place);
            }

            Plugin.Log.LogInfo("The living villages read " + Places.Count + " village(s) from " +
                               Path.GetFileName(file) + ".");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("The living villages could not read their record: " + e.Message);
        }
    }

    private static void Scan()
    {
        ZoneSystem zs = ZoneSystem.instance;
        if (zs == null) return;

        // The zones that hold a village are found once, and again only when the location list changes.
        if (zs != _zonesOf || zs.m_locationInstances.Count != _zonesSeen)
        {
            // The location list is walked only when the ZoneSystem or its count changes; on other
            // scans only the cached village zones are read.
            _zonesOf = zs;
            _zonesSeen = zs.m_locationInstances.Count;
            VillageZones.Clear();
            foreach (KeyValuePair<Vector2s, ZoneSystem.LocationInstance> pair in zs.m_locationInstances)
            {
                if (pair.Value.m_location == null) continue;
                var prefab = pair.Value.m_location.m_prefabName ?? "";
                // Start villages, plain villages and any location VillageTiers reports as a tier
                // location are kept.
                if (prefab == "MP_VillageStart" || prefab == "MP_Village" || VillageTiers.IsTierLocation(prefab))
                    VillageZones.Add(pair.Key);
            }
        }

        var found = 0;
        foreach (Vector2s id in VillageZones)
        {
            // Only instances that have actually been placed count, and a location whose tier is
            // below zero is passed over.
            if (!zs.m_locationInstances.TryGetValue(id, out ZoneSystem.LocationInstance instance) ||
                !instance.m_placed || instance.m_location == null) continue;
            var prefab = instance.m_location.m_prefabName ?? "";
            var start = prefab == "MP_VillageStart";
            var tier = VillageTiers.TierOfLocation(prefab);
            if (tier < 0) continue;
            var key = KeyOf(instance.m_position);
            if (!ByKey.TryGetValue(key, out Place place))
            {
                // A newly found village starts counting from today, so it gains no points for days
                // before it was found.
                place = new Place { LastDay = Today() };
                ByKey[key] = place;
                Places.Add(place);
                found++;
            }

            // The centre, start flag and tier are refreshed on every scan, even for villages
            // loaded from the record.
            place.Centre = instance.m_position;
            place.Start = start;
            place.Tier = tier;
        }

        if (found > 0)
        {
            // The record is saved as soon as anything new is found, not only at the next day.
            Save();
            Plugin.Log.LogInfo("The living villages found " + found + " new village(s); " + Places.Count +
                               " are known in this world.");
        }

        // A true result from FactionWar.Claim saves the record as well.
        if (FactionWar.Claim()) Save();
    }

    internal static string KeyFor(Place place)
    {
        return place == null ? "" : KeyOf(place.Centre);
    }

    /// <summary>A village by its key.</summary>
    internal static Place ByKeyOf(string key)
    {
        // A null key returns null instead of reaching the dictionary.
        return key != null && ByKey.TryGetValue(key, out Place place) ? place : null;
    }

    internal static void ServerTick()
    {
        // PlaceSome runs on every host call, before the five-second gate, so queued pieces keep
        // being made each frame.
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        PlaceSome();
        if (Time.time < _nextTick) return;
        _nextTick = Time.time + TickEvery;
        // The record is loaded, scanned every 60 seconds, grown, visited and handed to FactionWar,
        // in that order, every five seconds.
        if (!Wanted) return;
        EnsureLoaded();
        if (string.IsNullOrEmpty(_path)) return;
        if (Time.time >= _nextScan)
        {
            _nextScan = Time.time + ScanEvery;
            Scan();
        }

        Grow();
        Visit();
        FactionWar.ServerTick();
    }

    /// <summary>Once a day, each village gains the days that passed since it was last counted, at most 30.</summary>
    private static void Grow()
    {
        // Runs its loop only on the first tick of each new game day.
        if (!GrowthOn) return;
        int today = Today();
        if (today == _lastDay) return;
        _lastDay = today;
        var changed = false;
        foreach (Place place in Places)
        {
            // A village whose LastDay is ahead of today, as after the day count is moved back, is
            // pulled back to today without gaining points.
            if (place.LastDay >= today)
            {
                if (place.LastDay > today)
                {
                    place.LastDay = today;
                    changed = true;
                }

                continue;
            }

            // The level before the change lets Announce report only a real rise.
            int before = LevelOf(place);
            // Example: LastDay 10, today 14, 3 days a level gives 4 more points, held under 15. A
            // clan that does not grow still has LastDay moved on, so skipped days are never
            // banked.
            if (FactionBook.Grows(ClanOf(place)))
                place.Points = Mathf.Min(place.Points + Mathf.Min(today - place.LastDay, 30), MaxLevel * Days);
            place.LastDay = today;
            changed = true;
            Announce(place, before);
        }

        if (changed) Save();
    }

    internal static void AddPoints(Place place, float points)
    {
        // Points can also go down; the result is clamped to 0 through MaxLevel * Days, and every
        // call saves the record.
        if (place == null || !GrowthOn || !FactionBook.Grows(ClanOf(place))) return;
        int before = LevelOf(place);
        place.Points = Mathf.Clamp(place.Points + points, 0f, MaxLevel * Days);
        Save();
        Announce(place, before);
    }

    /// <summary>
    /// Drops one level and sits at its bottom: 10 points at 3 days is level 3, so the village is
    /// set to level 2 with 6 points. A level-0 village stays at 0.
    /// </summary>
    internal static int Setback(Place place)
    {
        if (place == null) return 0;
        int level = Mathf.Max(0, LevelOf(place) - 1);
        place.Points = level * Days;
        // Clearing WallDay and NextLook lets the next Visit look again, and Look then takes down
        // the pieces above the new level.
        place.WallDay = -1;
        place.NextLook = 0f;
        Save();
        Plugin.Log.LogInfo("The village at " + Mathf.RoundToInt(place.Centre.x) + ", " +
                           Mathf.RoundToInt(place.Centre.z) + " was set back to level " + level + ".");
        return level;
    }

    /// <summary>
    /// A new holder starts from zero points, counted from today.
    /// </summary>
    internal static void SetClan(Place place, int clan)
    {
        if (place == null) return;
        place.Clan = clan;
        place.Points = 0f;
        place.WallDay = -1;
        place.NextLook = 0f;
        place.LastDay = Today();
        Save();
        Plugin.Log.LogInfo("The village at " + Mathf.RoundToInt(place.Centre.x) + ", " +
                           Mathf.RoundToInt(place.Centre.z) + " is now held by " + Oaths.Name(clan) + ".");
    }

    /// <summary>A trade near a village adds a little to its growth, up to a cap per day.</summary>
    internal static void Traded(Vector3 where)
    {
        if (!GrowthOn) return;
        // Only a trade within SettleRange of a village counts.
        Place place = Near(where, SettleRange);
        if (place == null) return;
        int today = Today();
        if (place.TradeDay != today)
        {
            place.TradeDay = today;
            place.TradeGain = 0f;
        }

        // The cap is checked before adding, so the last trade of a day may take TradeGain a step
        // past the cap.
        if (place.TradeGain >= TradeCap) return;
        place.TradeGain += TradeStep;
        AddPoints(place, TradeStep);
    }

    private static void Announce(Place place, int before)
    {
        // Only a rise is told; the message goes to players within NewsRange, with @v and the
        // #-prefixed key resolved on each client.
        int level = LevelOf(place);
        if (level <= before) return;
        Plugin.Log.LogInfo("The village at " + Mathf.RoundToInt(place.Centre.x) + ", " +
                           Mathf.RoundToInt(place.Centre.z) + " grew to level " + level + ".");
        Tell(place.Centre, NewsRange, Centre, "village_grew", 0, "@v",
            level.ToString(CultureInfo.InvariantCulture),
            "#village_add_" + level.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>Looks at one village a tick that a player is near and that needs building, banners or dressing.</summary>
    private static void Visit()
    {
        // Nothing is looked at while pieces are still queued, so a village is never queued twice
        // before its pieces exist.
        if (Orders.Count > 0) return;
        List<ZDO> players = ZNet.instance.GetAllCharacterZDOS();
        if (players == null || players.Count == 0 || ZDOMan.instance == null || ZNetScene.instance == null) return;
        bool banner = BannerWanted;
        foreach (Place place in Places)
        {
            // Resettling does not wait for the cooldown or the queue, only for a player within
            // SettleRange.
            if (!place.Settled && AnyoneNear(players, place.Centre, SettleRange)) Resettle(place);
            int target = GrowthOn ? LevelOf(place) : -1;
            // A village needs a look only when its built level lags, its banner is missing or
            // VillageLooks reports its dressing stale.
            if (!((target >= 0 && place.Built != target) || (banner && !place.Banner) || VillageLooks.Stale(place)))
                continue;
            if (Time.time < place.NextLook || VillageSite.Sunk(place.Centre) ||
                !AnyoneNear(players, place.Centre, VisitRange)) continue;
            // Only the first village that qualifies is looked at, then the method returns, so at
            // most one village is built on per tick.
            place.NextLook = Time.time + LookEvery;
            Look(place, target, banner);
            return;
        }
    }

    /// <summary>
    /// Compares on the ground plane only; null entries are passed over.
    /// </summary>
    internal static bool AnyoneNear(List<ZDO> players, Vector3 at, float reach)
    {
        foreach (ZDO player in players)
            if (player != null && Utils.DistanceXZ(player.GetPosition(), at) <= reach)
                return true;
        return false;
    }

    /// <summary>The village's origin and facing, taken from its trader; false while no trader stands in it.</summary>
    internal static bool Frame(Place place, out Vector3 origin, out float yaw)
    {
        origin = place.Centre;
        yaw = 0f;
        if (ZDOMan.instance == null) return false;
        // Frame fills the shared Sector list and Look reads it straight after, so nothing may use
        // Sector between the two calls.
        Sector.Clear();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(place.Centre), new SimulationDistance(1, 0, false),
            Sector, null);
        ZDO trader = null;
        // The first trader within 12 units of the centre sets the frame.
        foreach (ZDO zdo in Sector)
            if (zdo != null && zdo.GetPrefab() == TraderHash &&
                Utils.DistanceXZ(zdo.GetPosition(), place.Centre) < 12f)
            {
                trader = zdo;
                break;
            }

        if (trader == null) return false;
        Vector3 toward = trader.GetPosition() - place.Centre;
        // A compass heading from the centre to the trader: a trader due +x gives 90 degrees, due
        // +z gives 0.
        yaw = Mathf.Atan2(toward.x, toward.z) * Mathf.Rad2Deg;
        // The fallback height is used only while the ground at the centre is not loaded.
        float fallback = WorldGenerator.instance != null
            ? WorldGenerator.instance.GetHeight(place.Centre.x, place.Centre.z) - 0.1f
            : trader.GetPosition().y + 0.1f;
        origin = new Vector3(place.Centre.x, Ground(place.Centre, fallback), place.Centre.z);
        return true;
    }

    /// <summary>Sets the village's floating or sunken pieces back on the ground, once the ground there is loaded.</summary>
    private static void Resettle(Place place)
    {
        // Does nothing until the zone is loaded and its heightmap has no rebuild queued, so
        // heights read here are real ground.
        if (ZDOMan.instance == null || ZNetScene.instance == null || ZoneSystem.instance == null ||
            !ZoneSystem.instance.IsZoneLoaded(place.Centre)) return;
        Heightmap heightmap = Heightmap.FindHeightmap(place.Centre);
        if (heightmap == null || heightmap.HaveQueuedRebuild()) return;
        // Marked settled before any piece is checked, so a piece that cannot be moved is not
        // retried this session.
        place.Settled = true;
        var near = new List<ZDO>();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(place.Centre), new SimulationDistance(1, 0, false),
            near, null);
        float reach = VillageTiers.Reach(place);
        var moved = 0;
        foreach (ZDO zdo in near)
        {
            if (zdo == null || !zdo.IsValid() || Utils.DistanceXZ(zdo.GetPosition(), place.Centre) > reach) continue;
            int prefab = zdo.GetPrefab();
            bool dress = zdo.GetInt("MP_VillageDress", 0) != 0;
            bool wall = zdo.GetInt("MP_VillageWall", 0) != 0;
            // A standard is the village banner, or a hanging banner that was dressed or added for
            // a level; standards only ever go through Plant.
            bool standard = prefab == BannerHash ||
                            (VillageBanner.Hanging(prefab) && (dress || zdo.GetInt(AddKey, 0) > 0));
            if (!standard && !dress && !wall) continue;
            ZNetView view = ZNetScene.instance.FindInstance(zdo);
            if (view == null) continue;
            // A dressed piece is tried with Raise first and falls back to Drop; a wall piece goes
            // straight to Drop.
            if (standard
                    ? Plant(view.gameObject, zdo)
                    : (dress && Raise(view.gameObject, zdo)) || Drop(view.gameObject, zdo))
                moved++;
        }

        if (moved > 0)
            Plugin.Log.LogInfo("Set " + moved + " floating or sunken piece(s) of the village at " +
                               Mathf.RoundToInt(place.Centre.x) + ", " + Mathf.RoundToInt(place.Centre.z) +
                               " back on the ground.");
    }

    /// <summary>
    /// A positive rise means the piece sits below the ground. Example: ground 10, piece at 9.5
    /// gives 0.5, so it is raised. A piece floating between 0.5 and 6 units up is lowered only if
    /// nothing else is beneath it.
    /// </summary>
    private static bool Plant(GameObject made, ZDO zdo)
    {
        Vector3 at = made.transform.position;
        if (!ZoneSystem.instance.GetGroundHeight(at, out float ground)) return false;
        float rise = ground - at.y;
        if (rise > SunkGap && rise <= 6f) return Move(made, zdo, rise);
        return rise < -FloatGap && rise >= -6f && Clear(made, at, -rise) && Move(made, zdo, rise);
    }

    /// <summary>
    /// Raises a standing piece so that its position minus the lift meets the ground. Example: lift
    /// 0.4, piece at 10, ground 10.8 gives a rise of 1.2, ending at 11.2, which is ground plus
    /// lift.
    /// </summary>
    private static bool Raise(GameObject made, ZDO zdo)
    {
        float lift = Lift(ZNetScene.instance.GetPrefab(zdo.GetPrefab()));
        if (lift <= 0f) return false;
        Vector3 at = made.transform.position;
        if (!ZoneSystem.instance.GetGroundHeight(at, out float ground)) return false;
        float rise = ground - (at.y - lift);
        if (rise <= SunkGap || rise > 6f) return false;
        return Move(made, zdo, rise);
    }

    /// <summary>
    /// The bottom is the lowest of the piece's visible renderers and its solid colliders on the
    /// counted layers, starting from its own position.
    /// </summary>
    private static bool Drop(GameObject made, ZDO zdo)
    {
        Vector3 at = made.transform.position;
        float bottom = at.y;
        foreach (MeshRenderer renderer in made.GetComponentsInChildren<MeshRenderer>())
            if (renderer != null && renderer.enabled && renderer.gameObject.activeInHierarchy)
                bottom = Mathf.Min(bottom, renderer.bounds.min.y);
        foreach (Collider collider in made.GetComponentsInChildren<Collider>())
            if (collider != null && collider.enabled && !collider.isTrigger &&
                ((1 << collider.gameObject.layer) & UnderMask) != 0)
                bottom = Mathf.Min(bottom, collider.bounds.min.y);
        if (!ZoneSystem.instance.GetGroundHeight(at, out float ground)) return false;
        float gap = bottom - ground;
        // Drops only a gap over 0.5 and up to 6 units, and only when the space below the bottom
        // holds nothing but the piece.
        if (gap <= FloatGap || gap > 6f || !Clear(made, new Vector3(at.x, bottom, at.z), gap)) return false;
        return Move(made, zdo, -gap);
    }

    /// <summary>Whether nothing but the piece itself is in the way over the given depth below a point.</summary>
    private static bool Clear(GameObject made, Vector3 from, float depth)
    {
        // The ray starts 0.05 above the point so a surface just touching it is still found, and
        // hits on the piece's own children are passed over.
        foreach (RaycastHit hit in Physics.RaycastAll(from + Vector3.up * 0.05f, Vector3.down, depth, UnderMask))
            if (hit.collider != null && !hit.collider.isTrigger && !hit.collider.transform.IsChildOf(made.transform))
                return false;
        return true;
    }

    private static bool Move(GameObject made, ZDO zdo, float rise)
    {
        var view = made.GetComponent<ZNetView>();
        if (view == null || !view.IsValid()) return false;
        // Ownership is claimed before writing, and both the transform and the ZDO get the new
        // position.
        if (!view.IsOwner()) view.ClaimOwnership();
        Vector3 to = made.transform.position + Vector3.up * rise;
        made.transform.position = to;
        zdo.SetPosition(to);
        return true;
    }

    /// <summary>How far a standing piece must be raised so its lowest solid part rests on the ground.</summary>
    internal static float Lift(GameObject prefab)
    {
        if (prefab == null) return 0f;
        // Looked up by prefab name, so every instance of one prefab shares one lift.
        if (Lifts.TryGetValue(prefab.name, out float known)) return known;
        var lift = 0f;
        foreach (var name in Standing)
            if (prefab.name.StartsWith(name, StringComparison.Ordinal))
            {
                // A lowest point below the prefab's root gives a positive lift; one at or above it
                // gives zero.
                lift = Mathf.Max(0f, -Lowest(prefab.transform));
                break;
            }

        Lifts[prefab.name] = lift;
        return lift;
    }

    private static float Lowest(Transform root)
    {
        // Takes the eight corners of each solid collider's local box into the root's space and
        // keeps the lowest y. Example: a box centred at (0, 0.5, 0) of size 1 gives corners from 0
        // to 1, so 0.
        var lowest = 0f;
        var any = false;
        foreach (Collider collider in root.GetComponentsInChildren<Collider>(true))
        {
            if (collider == null || !collider.enabled || collider.isTrigger ||
                ((1 << collider.gameObject.layer) & UnderMask) == 0 || !Shown(collider.transform, root)) continue;
            Vector3 centre;
            Vector3 extents;
            switch (collider)
            {
                case BoxCollider box:
                    centre = box.center;
                    extents = box.size * 0.5f;
                    break;
                case SphereCollider sphere:
                    centre = sphere.center;
                    extents = Vector3.one * sphere.radius;
                    break;
                case CapsuleCollider capsule:
                    centre = capsule.center;
                    extents = Vector3.one * capsule.radius;
                    // A capsule's extent along its own axis is half its height, but never less
                    // than its radius.
                    extents[Mathf.Clamp(capsule.direction, 0, 2)] = Mathf.Max(capsule.height * 0.5f, capsule.radius);
                    break;
                case MeshCollider mesh when mesh.sharedMesh != null:
                    centre = mesh.sharedMesh.bounds.center;
                    extents = mesh.sharedMesh.bounds.extents;
                    break;
                default:
                    continue;
            }

            for (var corner = 0; corner < 8; corner++)
            {
                Vector3 point = centre + new Vector3((corner & 1) == 0 ? -extents.x : extents.x,
                    (corner & 2) == 0 ? -extents.y : extents.y,
                    (corner & 4) == 0 ? -extents.z : extents.z);
                float y = root.InverseTransformPoint(collider.transform.TransformPoint(point)).y;
                lowest = any ? Mathf.Min(lowest, y) : y;
                any = true;
            }
        }

        // A prefab with no usable collider reports zero, which means no lift.
        return any ? lowest : 0f;
    }

    private static bool Shown(Transform part, Transform root)
    {
        // Walks up to the root without checking the root's own flag, so a part counts as shown
        // when every object between it and the root is active.
        for (Transform at = part; at != null && at != root; at = at.parent)
            if (!at.gameObject.activeSelf)
                return false;
        return true;
    }

    /// <summary>The ground height at a point, or the fallback while the ground there is not loaded.</summary>
    internal static float Ground(Vector3 at, float fallback)
    {
        ZoneSystem zones = ZoneSystem.instance;
        // The fallback is returned while the zone is unloaded or its heightmap awaits a rebuild.
        if (zones == null || !zones.IsZoneLoaded(at)) return fallback;
        Heightmap heightmap = Heightmap.FindHeightmap(at);
        if (heightmap == null || heightmap.HaveQueuedRebuild()) return fallback;
        return zones.GetGroundHeight(at, out float height) ? height : fallback;
    }

    internal static Vector3 OnGround(Vector3 at)
    {
        // Keeps the given height whenever the ground there cannot be read yet.
        at.y = Ground(at, at.y);
        return at;
    }

    /// <summary>Brings a village to its level: the banner, the dressing, and the pieces of every level it has reached.</summary>
    private static void Look(Place place, int target, bool wantBanner)
    {
        // Without a trader there is no frame to build in, so the village waits; the shared Sector
        // is cleared on the way out.
        if (!Frame(place, out Vector3 origin, out float yaw))
        {
            Sector.Clear();
            if (!place.Warned)
            {
                place.Warned = true;
                Plugin.Log.LogInfo("The village at " + Mathf.RoundToInt(place.Centre.x) + ", " +
                                   Mathf.RoundToInt(place.Centre.z) +
                                   " has no trader standing in it yet, so it is not built on until one is found.");
            }

            return;
        }

        var banner = false;
        var levels = new HashSet<int>();
        var surplus = new List<ZDO>();
        var dressed = new List<ZDO>();
        var walls = new List<ZDO>();
        float reach = VillageTiers.Reach(place);
        // Sorts what stands in the village's reach: dressed and wall pieces for VillageLooks, the
        // banner, and pieces stamped with a level above the target as surplus.
        foreach (ZDO zdo in Sector)
        {
            if (zdo == null || Utils.DistanceXZ(zdo.GetPosition(), place.Centre) > reach) continue;
            if (zdo.GetInt("MP_VillageDress", 0) != 0) dressed.Add(zdo);
            if (zdo.GetInt("MP_VillageWall", 0) != 0) walls.Add(zdo);
            if (zdo.GetPrefab() == BannerHash) banner = true;
            int level = zdo.GetInt(AddKey, 0);
            if (level <= 0) continue;
            levels.Add(level);
            if (target >= 0 && level > target) surplus.Add(zdo);
        }

        // Sector is cleared once read so later callers never see this village's objects.
        Sector.Clear();
        // Spawn returns true once the banner is queued, so Banner is set before the piece exists;
        // Visit waits for the queue to empty before looking again.
        if (wantBanner && !banner)
            banner = Spawn("MP_VillageBanner", OnGround(origin + Quaternion.Euler(0f, yaw, 0f) * BannerSpot),
                Quaternion.Euler(0f, yaw + 180f, 0f), 0, null);
        place.Banner = banner;
        VillageLooks.Apply(place, origin, yaw, dressed, walls);
        // A target below zero means growth is off, so levels are neither taken down nor built.
        if (target < 0) return;
        foreach (ZDO zdo in surplus)
        {
            // The host takes ownership of each surplus object before destroying it.
            zdo.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(zdo);
        }

        if (surplus.Count > 0)
            Plugin.Log.LogInfo("Took down " + surplus.Count + " piece(s) and villager(s) the village at " +
                               Mathf.RoundToInt(place.Centre.x) + ", " + Mathf.RoundToInt(place.Centre.z) +
                               " no longer has the level for.");
        // A level is rebuilt only when no piece at all carries its stamp. Example: target 3 with
        // pieces stamped 1 and 3 builds only level 2.
        for (var level = 1; level <= target; level++)
            if (!levels.Contains(level))
                Build(level, origin, yaw, place);
        place.Built = target;
    }

    private static void Build(int level, Vector3 origin, float yaw, Place place)
    {
        Quaternion turn = Quaternion.Euler(0f, yaw, 0f);
        var made = 0;
        var index = 0;
        // The running index goes to VillageLooks.Swap with each prefab name, so the same item
        // position can be swapped for another piece.
        foreach (Item item in Levels[level])
            if (Spawn(VillageLooks.Swap(place, item.Prefab, index++),
                    OnGround(origin + turn * new Vector3(item.X, 0f, item.Z)),
                    Quaternion.Euler(0f, yaw + item.Yaw, 0f), level, null))
                made++;
        // Level 4 lists no items; its pieces come from the hut instead.
        if (level == 4) made += House(origin, yaw);

        // Each level brings one villager, standing a little further round the centre than the last.
        float angle = 60f * level;
        Vector3 at = OnGround(origin + turn * (Quaternion.Euler(0f, angle, 0f) * new Vector3(0f, 0f, 6f))) +
                     Vector3.up * 0.3f;
        if (Spawn("MP_Villager", at, Quaternion.Euler(0f, yaw + angle + 180f, 0f), level, null)) made++;
        Plugin.Log.LogInfo("Built level " + level + " onto the village at " + Mathf.RoundToInt(origin.x) + ", " +
                           Mathf.RoundToInt(origin.z) + ": " + made + " piece(s) and villager(s).");
    }

    /// <summary>Lays out a hut on a hidden plan and queues each of its pieces.</summary>
    private static int House(Vector3 origin, float yaw)
    {
        // The plan is inactive, so the hut laid out on it never shows or runs; its centre takes
        // the ground height at the hut's spot.
        var plan = new GameObject("MP_VillageHousePlan");
        plan.SetActive(false);
        plan.transform.position = new Vector3(origin.x,
            Ground(origin + Quaternion.Euler(0f, yaw, 0f) * NewHouse, origin.y), origin.z);
        plan.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        var made = 0;
        try
        {
            Village.Hut(plan, NewHouse, 0f);
            // Poses are copied out before spawning, because the plan and its children are
            // destroyed in the finally block.
            var parts = new List<KeyValuePair<string, Pose>>();
            foreach (Transform child in plan.transform)
                parts.Add(new KeyValuePair<string, Pose>(child.name, new Pose(child.position, child.rotation)));
            foreach (KeyValuePair<string, Pose> part in parts)
                if (Spawn(part.Key, part.Value.position, part.Value.rotation, 4, null))
                    made++;
        }
        finally
        {
            // Destroyed even when laying out the hut throws, so no plan object is left behind.
            UnityEngine.Object.DestroyImmediate(plan);
        }

        return made;
    }

    internal static bool PlacePiece(string prefabName, Vector3 at, Quaternion turn, Action<ZDO> then)
    {
        // A level of 0 writes no level stamp, so Look never treats such a piece as surplus.
        return Spawn(prefabName, at, turn, 0, then);
    }

    private static bool Spawn(string prefabName, Vector3 at, Quaternion turn, int level, Action<ZDO> then)
    {
        // A prefab without a ZNetView is refused like a missing one, each name logged once.
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
        if (prefab == null || prefab.GetComponent<ZNetView>() == null)
        {
            if (MissingPrefabs.Add(prefabName))
                Plugin.Log.LogWarning("The living villages have no prefab called '" + prefabName +
                                      "', so that part of a village is left out.");
            return false;
        }

        // Only queued here; the stored position already carries the prefab's lift.
        Orders.Enqueue(new Order
        {
            Prefab = prefab, At = at + Vector3.up * Lift(prefab), Turn = turn, Level = level, Then = then
        });
        return true;
    }

    private static void PlaceSome()
    {
        if (Orders.Count == 0) return;
        // A do-while, so every call makes at least one queued piece before checking the time
        // budget.
        long start = Stopwatch.GetTimestamp();
        do Make(Orders.Dequeue());
        while (Orders.Count > 0 && (Stopwatch.GetTimestamp() - start) * TicksToMs < PlaceBudgetMs);
    }

    /// <summary>Build the ones still waiting, in full, for when the host shuts down.</summary>
    internal static void PlaceAll()
    {
        while (Orders.Count > 0) Make(Orders.Dequeue());
    }

    private static void Make(Order order)
    {
        // Any failure drops only that piece; the warning is logged once per session.
        try
        {
            if (order.Prefab == null || ZNetScene.instance == null) return;
            GameObject made = UnityEngine.Object.Instantiate(order.Prefab, order.At, order.Turn);
            var view = made != null ? made.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid()) return;
            ZDO zdo = view.GetZDO();
            // The level stamp is what Look counts to decide which levels exist and which are
            // surplus.
            if (order.Level > 0) zdo.Set(AddKey, order.Level);

            // Filled up, so a village fire burns from the start.
            var fireplace = made.GetComponent<Fireplace>();
            if (fireplace != null) zdo.Set(ZDOVars.s_fuel, fireplace.m_maxFuel);
            // The callback gets the new piece's ZDO after its stamp and fuel are set.
            order.Then?.Invoke(zdo);
        }
        catch (Exception e)
        {
            if (_placeWarned) return;
            _placeWarned = true;
            Plugin.Log.LogWarning(
                "A village piece could not be put up, so that part is left out. This is only logged once. " +
                e.Message);
        }
    }

    /// <summary>Send one line to everyone within range of a place, the host's own player included.</summary>
    internal static void Tell(Vector3 at, float range, int kind, string key, int coins, params string[] args)
    {
        // The host's own player is checked by its real position; peers by their reference
        // position, skipping the host's uid so it is never told twice.
        if (ZNet.instance == null) return;
        Player local = Player.m_localPlayer;
        if (local != null && Utils.DistanceXZ(local.transform.position, at) <= range)
            TellPeer(ZNet.GetUID(), kind, key, coins, args);
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            if (peer != null && peer.IsReady() && peer.m_uid != ZNet.GetUID() &&
                Utils.DistanceXZ(peer.m_refPos, at) <= range)
                TellPeer(peer.m_uid, kind, key, coins, args);
    }

    /// <summary>
    ///     Send one line to one peer, resolved in their own language on their own machine. Kinds are Top, Centre,
    ///     Coins (centred, and pays the coins) and Line (printed to the console).
    /// </summary>
    internal static void TellPeer(long uid, int kind, string key, int coins, params string[] args)
    {
        // A uid of 0 is never sent to.
        if (uid == 0 || ZNet.instance == null) return;
        var data = new ZPackage();
        // Layout: wire version, kind, key, coins, argument count, then each argument as a string;
        // OnNews reads it in the same order.
        data.Write(Wire);
        data.Write(kind);
        data.Write(key ?? "");
        data.Write(coins);
        data.Write(args != null ? args.Length : 0);
        if (args != null) foreach (var arg in args) data.Write(arg ?? "");

        // A message for this machine is handed straight to OnNews as a fresh package over the same
        // bytes, so reading starts at the beginning.
        if (uid == ZNet.GetUID())
        {
            OnNews(uid, new ZPackage(data.GetArray()));
            return;
        }

        if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(uid, NewsRpc, data);
    }

    // ------------------------------------------------------------- on every client

    /// <summary>Turns a stamped argument into words: the village's name, a language key, or a clan's name.</summary>
    private static string Resolve(string arg)
    {
        // Examples: "@v" becomes the village name, "#village_add_3" the text of key village_add_3,
        // and "%2" the name Oaths gives clan 2; anything else is shown as it is.
        if (arg == "@v") return Loc.T("village_name");
        if (arg.StartsWith("#", StringComparison.Ordinal)) return Loc.T(arg.Substring(1));
        if (arg.StartsWith("%", StringComparison.Ordinal) &&
            int.TryParse(arg.Substring(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int clan))
            return Oaths.Name(clan);
        return arg;
    }

    private static void OnNews(long sender, ZPackage package)
    {
        // Only news the server sent is taken.
        if (package == null || !ConfigSync.FromServer(sender)) return;
        int kind;
        string key;
        int coins;
        object[] args;
        string text;
        try
        {
            if (package.ReadInt() != Wire) return;
            kind = package.ReadInt();
            key = package.ReadString();
            // Coins are held to 0 through 100,000 and arguments to at most 8; a package shorter
            // than it claims throws and is dropped.
            coins = Mathf.Clamp(package.ReadInt(), 0, 100000);
            var count = Mathf.Clamp(package.ReadInt(), 0, 8);
            args = new object[count];
            for (var i = 0; i < count; i++) args[i] = Resolve(package.ReadString() ?? "");
        }
        catch (Exception)
        {
            return;
        }

        // Only keys starting with village or settlement_ are shown, so the message cannot print an
        // arbitrary language key.
        if (string.IsNullOrEmpty(key) || (!key.StartsWith("village", StringComparison.Ordinal) &&
                                          !key.StartsWith("settlement_", StringComparison.Ordinal))) return;
        text = Loc.T(key, args);

        // Console lines are printed even while no player is spawned.
        if (kind == Line)
        {
            Say(text);
            return;
        }

        Player player = Player.m_localPlayer;
        if (player == null) return;
        // Coins are paid only for the Coins kind; every kind but Top shows centred.
        if (kind == Coins && coins > 0) GiveCoins(player, coins);
        ((Character)player).Message(kind == Top ? MessageHud.MessageType.TopLeft : MessageHud.MessageType.Center,
            text, 0, null, false);
    }

    private static void GiveCoins(Player player, int coins)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop?.m_itemData?.m_shared == null) return;
        // A non-null item back from AddItem counts as given.
        if (player.GetInventory().AddItem(prefab.name, coins, 1, 0, 0L, "", false, false) != null) return;

        // Whatever will not fit is put at his feet rather than lost.
        ItemDrop.ItemData stack = drop.m_itemData.Clone();
        stack.m_dropPrefab = prefab;
        stack.m_stack = coins;
        ItemDrop.DropItem(stack, coins, player.transform.position + Vector3.up, Quaternion.identity);
    }

    /// <summary>Ask the host for the villages at its own rate, and redraw the pins.</summary>
    internal static void ClientTick()
    {
        // Runs on the host too, since it only needs a local player.
        if (ZNet.instance == null || Player.m_localPlayer == null) return;

        // With every village feature off, the list and pins are dropped once and then left empty.
        if (!Wanted)
        {
            if (Heard.Count > 0 || Pins.Count > 0)
            {
                Heard.Clear();
                ClearPins();
            }

            return;
        }

        if (Time.time >= _nextAsk)
        {
            _nextAsk = Time.time + AskEvery;
            AskList();
        }

        if (Time.time >= _nextPins)
        {
            _nextPins = Time.time + PinEvery;
            DrawPins();
        }
    }

    /// <summary>The nearest village this machine has been told of within reach, or null.</summary>
    internal static Known KnownNear(Vector3 at, float reach)
    {
        Known found = null;
        // Same rule as Near but over the heard list and without the sunk check.
        var best = reach;
        foreach (Known known in Heard)
        {
            float distance = Utils.DistanceXZ(known.Centre, at);
            if (distance <= best)
            {
                best = distance;
                found = known;
            }
        }

        return found;
    }

    /// <summary>The days a village still needs for its next level, by the host's days per level.</summary>
    internal static float DaysToGrow(Known known)
    {
        // Example: level 2, 3 days a level and 7.2 points leaves 9 - 7.2 = 1.8 days. A top-level
        // village or null gives 0.
        return known == null || known.Level >= MaxLevel
            ? 0f
            : Mathf.Max(0f, (known.Level + 1) * _days - known.Points);
    }

    /// <summary>Ask now, unless an ask went out in the last few seconds.</summary>
    internal static void AskSoon()
    {
        // _nextAsk minus AskEvery is when the last ask went out, so a call within 4 seconds of it
        // does nothing.
        if (Time.time < _nextAsk - AskEvery + 4f) return;
        _nextAsk = Time.time + AskEvery;
        AskList();
    }

    private static void AskList()
    {
        if (ZNet.instance == null) return;
        // The host answers itself without going over the network.
        if (ZNet.instance.IsServer())
        {
            OnListAsk(ZNet.GetUID(), new ZPackage());
            return;
        }

        ZNetPeer server = ZNet.instance.GetServerPeer();
        if (server != null && ZRoutedRpc.instance != null)
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, ListAskRpc, new ZPackage());
    }

    private static void OnListAsk(long sender, ZPackage package)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

        // One answer every few seconds per peer.
        if (sender != ZNet.GetUID() && ListAsked.TryGetValue(sender, out float asked) &&
            Time.time - asked < 3f) return;
        ListAsked[sender] = Time.time;
        var list = new ZPackage();
        // Layout: wire version, the sender's oath record, days per level, the village count and
        // each village, then FactionWar's section; OnList reads it in the same order.
        list.Write(Wire);
        list.Write(Oaths.RecordOf(sender));
        list.Write(Days);
        if (!Wanted)
        {
            list.Write(0);
        }
        else
        {
            EnsureLoaded();
            double now = ZNet.instance.GetTimeSeconds();
            // At most 400 villages are sent, matching the limit OnList reads.
            var count = Mathf.Min(Places.Count, 400);
            list.Write(count);
            for (var i = 0; i < count; i++)
            {
                Place place = Places[i];
                list.Write(place.Centre);
                list.Write(ClanOf(place));
                list.Write(LevelOf(place));
                list.Write(place.Start);
                list.Write(place.Points);
                // Sends the seconds of rest left rather than the host's clock, so the client's
                // clock need not match.
                list.Write((float)Math.Max(0d, place.RestUntil - now));
            }

            FactionWar.WriteList(list, count, Fame.KeyOf(sender));
        }

        if (sender == ZNet.GetUID())
        {
            OnList(sender, new ZPackage(list.GetArray()));
            return;
        }

        if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(sender, ListRpc, list);
    }

    private static void OnList(long sender, ZPackage package)
    {
        // Only a list from the server is taken.
        if (package == null || !ConfigSync.FromServer(sender)) return;
        var list = new List<Known>();
        try
        {
            // Reads into a new list and replaces the heard list only after every field has been
            // read, so a bad package leaves the old list in place.
            if (package.ReadInt() != Wire) return;
            MyOath = package.ReadInt();
            _days = Mathf.Clamp(package.ReadInt(), 1, 30);
            var count = Mathf.Clamp(package.ReadInt(), 0, 400);
            for (var i = 0; i < count; i++)
                list.Add(new Known
                {
                    Centre = package.ReadVector3(),
                    Clan = package.ReadInt(),
                    Level = Mathf.Clamp(package.ReadInt(), 0, MaxLevel),
                    Start = package.ReadBool(),
                    Points = package.ReadSingle(),
                    RestUntil = Time.time + Mathf.Max(0f, package.ReadSingle())
                });
            CapitalsHeard = FactionWar.ReadList(package, list);
        }
        catch (Exception)
        {
            return;
        }

        Heard.Clear();
        Heard.AddRange(list);
        // A zero pin time makes ClientTick redraw the pins on its next call.
        _nextPins = 0f;
    }

    /// <summary>Draws a pin for each village the host has told of, and removes the pins of those it no longer lists.</summary>
    private static void DrawPins()
    {
        Minimap map = Minimap.instance;
        if (map == null) return;

        // Without oaths, assaults or war only capitals are drawn, and only once a list said
        // capitals were heard.
        bool wanted = Oaths.On || SettlementSiege.AssaultsOn || FactionWar.On;
        if (!wanted && !CapitalsHeard)
        {
            ClearPins();
            return;
        }

        PinsSeen.Clear();
        foreach (Known known in Heard)
        {
            if (VillageSite.Sunk(known.Centre)) continue;
            if (!wanted && !known.Capital) continue;

            // A village the player has not explored stays off the map; a capital is always shown.
            if (Explored != null && !known.Capital)
            {
                // A failing exploration check counts as explored, so the pin is shown.
                bool explored;
                try
                {
                    explored = Explored(map, known.Centre);
                }
                catch (Exception)
                {
                    explored = true;
                }

                if (!explored) continue;
            }

            var key = known.Key ??= KeyOf(known.Centre);
            PinsSeen.Add(key);
            var label = PinLabel(known);
            Minimap.PinType type = known.Capital ? Minimap.PinType.Icon1 : Minimap.PinType.None;
            // A pin whose label and type are unchanged is left alone; any other pin for the key is
            // replaced.
            if (Pins.TryGetValue(key, out Minimap.PinData pin) && pin != null && pin.m_name == label &&
                pin.m_type == type) continue;
            if (pin != null) map.RemovePin(pin);
            // The pin is set 12 units toward -z from the centre.
            Minimap.PinData made = map.AddPin(known.Centre + new Vector3(0f, 0f, -12f), type, label, false, false,
                0L, default);
            // A capital is drawn double size; a plain village gets the village sprite only when
            // the pin has no icon.
            if (made != null && known.Capital) made.m_doubleSize = true;
            else if (made != null && made.m_icon == null) made.m_icon = Art.Sprite("MP_Village");
            Pins[key] = made;
        }

        PinsGone.Clear();
        // Pins for villages no longer listed, sunk or unexplored are removed.
        foreach (var key in Pins.Keys)
            if (!PinsSeen.Contains(key))
                PinsGone.Add(key);
        foreach (var key in PinsGone)
        {
            if (Pins[key] != null) map.RemovePin(Pins[key]);
            Pins.Remove(key);
        }
    }

    /// <summary>
    ///     The words on a village's pin: its holder, its level and any threat against it.
    /// </summary>
    private static string PinLabel(Known known)
    {
        // The words already made are thrown away the moment the language changes.
        string tongue = Loc.Current();
        // The cache is emptied when the language changes, so no pin keeps words in the old
        // language.
        if (!string.Equals(tongue, _pinLabelsIn, StringComparison.Ordinal))
        {
            _pinLabelsIn = tongue;
            PinLabels.Clear();
        }

        // A capital has its own name.
        if (known.Capital)
        {
            // Capital labels are made anew each time, not cached.
            var taken = Loc.T("village_capital_pin", VillageLore.NameOf(known.Centre, known.Start),
                FactionBook.Name(known.Clan));
            return FactionBook.Valid(known.ThreatBy)
                ? taken + " " + Loc.T("village_pin_threat", FactionBook.Name(known.ThreatBy))
                : taken;
        }

        var ashen = known.Clan == 2;

        // One word per holder, threat and level.
        var key = known.Clan * 100 + (FactionBook.Valid(known.ThreatBy) ? known.ThreatBy : 0) * 10 +
                  (ashen ? 0 : known.Level);
        if (!PinLabels.TryGetValue(key, out string word))
        {
            if (ashen)
                word = Loc.T("village_pin_ashen", Loc.T("village_name"));
            else if (FactionBook.IsNew(known.Clan))
                word = Loc.T("village_pin_faction", Loc.T("village_name"), FactionBook.Name(known.Clan),
                    known.Level);
            else
                word = Loc.T("village_pin_hearthguard", Loc.T("village_name"), known.Level);

            if (FactionBook.Valid(known.ThreatBy))
                word += " " + Loc.T("village_pin_threat", FactionBook.Name(known.ThreatBy));
            PinLabels[key] = word;
        }

        return word;
    }

    private static void ClearPins()
    {
        // Each removal is tried on its own, and the dictionary is emptied even when the map is
        // gone.
        if (Minimap.instance != null)
            foreach (Minimap.PinData pin in Pins.Values)
                if (pin != null)
                {
                    try
                    {
                        Minimap.instance.RemovePin(pin);
                    }
                    catch (Exception)
                    {
                        // Best effort only.
                    }
                }

        Pins.Clear();
    }

    /// <summary>The console verb: checked here, carried out on the host.</summary>
    private static void Command(string[] args)
    {
        // No words mean list; only the first two words are used, both lower-cased.
        var verb = args != null && args.Length != 0 ? args[0].ToLowerInvariant() : "list";
        var rest = args != null && args.Length > 1 ? args[1].ToLowerInvariant() : "";
        if (Array.IndexOf(Verbs, verb) < 0)
        {
            Say(Loc.T("villages_cmd_usage"));
            return;
        }

        if (ZNet.instance == null)
        {
            Say(Loc.T("villages_cmd_no_world"));
            return;
        }

        var data = new ZPackage();
        data.Write(verb);
        data.Write(rest);

        // The host runs the command locally from a copy of the package; a client sends it to the
        // server peer.
        if (ZNet.instance.IsServer())
        {
            OnCommand(ZNet.GetUID(), new ZPackage(data.GetArray()));
            return;
        }

        ZNetPeer server = ZNet.instance.GetServerPeer();
        if (server == null || ZRoutedRpc.instance == null)
        {
            Say(Loc.T("villages_cmd_no_world"));
            return;
        }

        ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, CommandRpc, data);
    }

    private static void OnCommand(long sender, ZPackage package)
    {
        // Only the host carries out commands, and the second string is read only when bytes remain
        // after the verb.
        if (ZNet.instance == null || !ZNet.instance.IsServer() || package == null) return;
        string verb;
        var offeringRaw = "";
        try
        {
            verb = package.ReadString() ?? "";
            if (package.GetPos() < package.Size()) offeringRaw = package.ReadString() ?? "";
        }
        catch (Exception)
        {
            return;
        }

        // Anyone other than the host must pass AdminPanel's admin check.
        if (sender != ZNet.GetUID() && !AdminPanel.IsAdmin(sender))
        {
            TellPeer(sender, Line, "villages_cmd_not_admin", 0);
            return;
        }

        if (!Wanted)
        {
            TellPeer(sender, Line, "villages_cmd_off", 0);
            return;
        }

        // Loading and scanning first makes sure the list and the nearest village are current.
        EnsureLoaded();
        Scan();
        // Falls back to the peer's reference position when its character cannot be found, and to
        // the world origin when the peer is gone.
        if (!PositionOf(sender, out Vector3 where))
        {
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            where = peer != null ? peer.m_refPos : Vector3.zero;
        }

        if (verb == "list")
        {
            // A sorted copy, nearest first, of which at most 20 lines are sent; the "%" clan
            // argument is named on the receiving machine.
            var found = new List<Place>(Places);
            found.Sort((a, b) => Utils.DistanceXZ(a.Centre, where).CompareTo(Utils.DistanceXZ(b.Centre, where)));
            TellPeer(sender, Line, "villages_cmd_count", 0,
                found.Count.ToString(CultureInfo.InvariantCulture), Days.ToString(CultureInfo.InvariantCulture));
            for (var show = 0; show < found.Count && show < 20; show++)
            {
                Place place = found[show];
                TellPeer(sender, Line, "villages_cmd_line", 0,
                    Mathf.RoundToInt(place.Centre.x).ToString(CultureInfo.InvariantCulture),
                    Mathf.RoundToInt(place.Centre.z).ToString(CultureInfo.InvariantCulture),
                    Mathf.RoundToInt(Utils.DistanceXZ(place.Centre, where)).ToString(CultureInfo.InvariantCulture),
                    "%" + ClanOf(place).ToString(CultureInfo.InvariantCulture),
                    LevelOf(place).ToString(CultureInfo.InvariantCulture),
                    place.Points.ToString("0.0", CultureInfo.InvariantCulture),
                    VillageTiers.Describe(VillageTiers.TierOf(place)));
            }

            return;
        }

        if (verb == "war" || verb == "capitals")
        {
            FactionWar.Command(sender, verb, offeringRaw, null);
            return;
        }

        if (verb == "tiers")
        {
            Tiers(sender, where);
            return;
        }

        // Every other verb works on the nearest village.
        Place at = Near(where, CommandReach);
        if (at == null)
        {
            TellPeer(sender, Line, "villages_cmd_none_near", 0,
                Mathf.RoundToInt(CommandReach).ToString(CultureInfo.InvariantCulture));
            return;
        }

        switch (verb)
        {
            case "grow":
                if (!GrowthOn || !FactionBook.Grows(ClanOf(at)))
                {
                    TellPeer(sender, Line, "villages_cmd_cannot_grow", 0);
                    return;
                }

                AddPoints(at, Days);
                break;
            case "shrink":
                if (!GrowthOn)
                {
                    TellPeer(sender, Line, "villages_cmd_cannot_grow", 0);
                    return;
                }

                Setback(at);
                break;
            case "flip":
                // Clan 2 becomes 1 and every other clan becomes 2, with points starting over.
                SetClan(at, ClanOf(at) == 2 ? 1 : 2);
                break;
            case "rest":
                // Ends the rest and clears the raid day at once.
                at.RestUntil = 0;
                at.RaidDay = -1;
                Save();
                break;
            case "raid":
                // No faction or faction 2 starts a raid; any other faction starts a war from it. A
                // non-empty result is the language key of the refusal.
                int only = FactionBook.Parse(offeringRaw);
                string why = only == 0 || only == 2
                    ? SettlementSiege.StartRaid(at, true)
                    : SettlementSiege.StartWar(at, only, true);
                if (!string.IsNullOrEmpty(why))
                {
                    TellPeer(sender, Line, why, 0, "@v");
                    return;
                }

                break;

            default:
                // A false answer from FactionWar.Command ends here without the done line.
                if (!FactionWar.Command(sender, verb, offeringRaw, at)) return;
                break;
        }

        // Clearing NextLook lets Visit reconsider the village on its next tick.
        at.NextLook = 0;
        Plugin.Log.LogInfo("Admin peer " + sender + " ran villages " + verb + " on the village at " +
                           Mathf.RoundToInt(at.Centre.x) + ", " + Mathf.RoundToInt(at.Centre.z) + ".");
        TellPeer(sender, Line, "villages_cmd_done", 0, verb,
            "%" + ClanOf(at).ToString(CultureInfo.InvariantCulture),
            LevelOf(at).ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    ///     The danger where the admin stands, and the tier, danger and foes of the nearest village.
    /// </summary>
    private static void Tiers(long sender, Vector3 where)
    {
        // The danger and tier where the sender stands come first, then the nearest village's.
        if (!VillageTiers.On)
        {
            TellPeer(sender, Line, "villages_cmd_tiers_off", 0);
            return;
        }

        float danger = VillageTiers.DangerOf(where);
        TellPeer(sender, Line, "villages_cmd_tier_here", 0, VillageTiers.Number(danger),
            VillageTiers.Describe(VillageTierMath.TierOf(danger)));

        Place at = Near(where, CommandReach);
        if (at == null)
        {
            TellPeer(sender, Line, "villages_cmd_none_near", 0,
                Mathf.RoundToInt(CommandReach).ToString(CultureInfo.InvariantCulture));
            return;
        }

        VillageTier tier = VillageTiers.TierOf(at);
        float test = VillageTiers.DangerOf(at.Centre);
        string[] kill = VillageTiers.FoesOf(at.Centre);

        // The foes, each once; the last entry is reported on its own.
        var eligible = new List<string>();
        // Every entry but the last goes into the list once, in the order found.
        for (var i = 0; i < kill.Length - 1; i++)
            if (!eligible.Contains(kill[i]))
                eligible.Add(kill[i]);
        int crossed = VillageTierMath.Count(tier, test, 10) - 10;
        TellPeer(sender, Line, "villages_cmd_tier_place", 0,
            Mathf.RoundToInt(at.Centre.x).ToString(CultureInfo.InvariantCulture),
            Mathf.RoundToInt(at.Centre.z).ToString(CultureInfo.InvariantCulture),
            VillageTiers.Describe(tier),
            VillageTiers.Number(test),
            string.Join(", ", eligible.ToArray()),
            kill[kill.Length - 1],
            crossed.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>Prints a line into the game's console.</summary>
    private static void Say(string text)
    {
        try
        {
            // Printing failures are ignored, so news never throws into the caller.
            if (global::Console.instance != null) global::Console.instance.Print(text);
        }
        catch (Exception)
        {
            // Best effort only.
        }
    }
}
