using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace MidgardPlus.Content;

/// <summary>
/// Ships and portals as pins on the map screen.
///
/// The server sweeps its world for ship prefabs a stride at a time, adds the
/// world's portals and keeps the list for a few seconds. A client asks the
/// server for its pins over an RPC and draws the list the server sends back.
/// Pins are asked for while the map is open, and now and then for a compass
/// that wants map markers while the map is closed.
/// </summary>
internal static class MapMarkers
{
    /// <summary>Vanilla ship prefab names.</summary>
    private static readonly string[] Vanilla =
        { "Raft", "Karve", "VikingShip", "VikingShip_Ashlands" };

    /// <summary>Their names as a player sees them.</summary>
    private static readonly string[] VanillaLabels =
        { "Raft", "Karve", "Longship", "Drakkar" };

    /// <summary>Marker as it runs across the rpc.</summary>
    private struct Marker
    {
        public bool Portal;
        public string Name;
        public Vector3 Position;
    }

    /// <summary>
    /// Every pin this class puts on the map, so Clear can take down its own pins and leave the
    /// player's untouched.
    /// </summary>
    private static readonly List<Minimap.PinData> Pins = new();

    /// <summary>Pins currently drawn on the map.</summary>
    internal static List<Minimap.PinData> Shown => Pins;

    /// <summary>Each client's last ask, to turn away asks that come too often.</summary>
    private static readonly Dictionary<long, float> LastRequest = new();
    /// <summary>
    /// Scratch list for the stale keys, since entries cannot be removed from LastRequest while it
    /// is being enumerated.
    /// </summary>
    private static readonly List<long> OldRequests = new();

    /// <summary>Seconds between asks while the map is open.</summary>
    private const float Refresh = 5f;

    /// <summary>Cast at a dedicated server.</summary>
    internal const string RequestRpc = "MidgardPlus_MapMarkers";

    /// <summary>List sent back.</summary>
    internal const string ResultRpc = "MidgardPlus_MapMarkersResult";

    /// <summary>Pins a list carries at most.</summary>
    private const int MaxMarkers = 500;

    /// <summary>
    /// Last finished sweep's list, null until one finishes or after its world goes away; -100 keeps
    /// Fresh false before the first sweep.
    /// </summary>
    private static List<Marker> _cached;
    private static float _cachedAt = -100f;
    private static Minimap _map;
    /// <summary>
    /// Time from which the next open-map ask is due; the compass waits a further CompassRefresh
    /// past it, so 30 seconds after an ask at most.
    /// </summary>
    private static float _next;
    private static bool _wasOpen;

    /// <summary>Hull prefab names this server holds (vanilla until a prefab arrives).</summary>
    private static string[] ShipPrefabs = Vanilla;

    /// <summary>Shown name of each.</summary>
    private static string[] ShipLabels = VanillaLabels;

    /// <summary>
    /// Kept parallel to ShipPrefabs and ShipLabels: index i of all three is the same ship.
    /// </summary>
    private static int[] ShipHashes = Hashes(Vanilla);
    /// <summary>
    /// -1 never matches a real prefab count, so the first FindShips always scans.
    /// </summary>
    private static int _shipCount = -1;
    private static ZNetScene _shipScene;

    private static Sprite _portalIcon;

    /// <summary>Cast or answer in reach.</summary>
    internal static bool Allowed => Plugin.MapShipsAndPortals != null
        && Plugin.MapShipsAndPortals.Value;

    /// <summary>Ships the sweep has met so far.</summary>
    private static readonly List<ZDO> SweepFound = new();

    /// <summary>Clients waiting on an answer.</summary>
    private static readonly List<long> Waiting = new();
    /// <summary>
    /// A sweep runs over several frames; these hold its state between StepSweep calls.
    /// </summary>
    private static bool _sweeping;
    /// <summary>
    /// Set when the server's own player asked, so the finished list is drawn here as well as sent.
    /// </summary>
    private static bool _showWhenDone;
    private static ZDOMan _sweepWorld;
    private static int _sweepIndex;

    /// <summary>Stable hash of each prefab name.</summary>
    private static int[] Hashes(string[] names)
    {
        var hashes = new int[names.Length];
        for (int i = 0; i < names.Length; i++)
            hashes[i] = names[i].GetStableHashCode();
        return hashes;
    }

    /// <summary>
    /// Notices every hull prefab this scene holds, looked at again only when
    /// the scene or its prefab count changes.
    /// </summary>
    private static void FindShips()
    {
        var scene = ZNetScene.instance;
        if (scene == null || scene.m_prefabs == null)
            return;
        // The prefab scan is skipped unless the scene object changed or prefabs were registered
        // since the last scan.
        if (scene == _shipScene && scene.m_prefabs.Count == _shipCount)
            return;
        _shipScene = scene;
        _shipCount = scene.m_prefabs.Count;
        // Vanilla names go first and stay at the same indices as VanillaLabels, which ShipName
        // relies on.
        var names = new List<string>(Vanilla);
        var labels = new List<string>(VanillaLabels);
        foreach (var prefab in scene.m_prefabs)
        {
            // Only prefabs with a Ship component count, and a name already listed is not added
            // twice.
            if (prefab == null || prefab.GetComponent<Ship>() == null
                || names.Contains(prefab.name))
                continue;
            var piece = prefab.GetComponent<Piece>();
            names.Add(prefab.name);
            labels.Add(piece != null && !string.IsNullOrEmpty(piece.m_name)
                ? piece.m_name : prefab.name);
        }

        ShipPrefabs = names.ToArray();
        ShipLabels = labels.ToArray();
        ShipHashes = Hashes(ShipPrefabs);
    }

    /// <summary>A ship's name as a player reads it off the map, or the vanilla's.</summary>
    internal static string ShipName(string label)
    {
        if (string.IsNullOrEmpty(label))
            return label;
        // Both the shown and the prefab name of the longship map to one translated text.
        if (label == "Longship" || label == "VikingShip")
            return Loc.T("shipkit_map_longship");
        string name = label;
        int i = Array.IndexOf(VanillaLabels, label);
        if (i >= 0 && ZNetScene.instance != null)
        {
            var prefab = ZNetScene.instance.GetPrefab(Vanilla[i]);
            var piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece != null && !string.IsNullOrEmpty(piece.m_name))
                name = piece.m_name;
        }

        // Only "$" tokens go through localization; plain names come back as they are.
        return name.StartsWith("$", StringComparison.Ordinal) && Localization.instance != null
            ? Localization.instance.Localize(name) : name;
    }

    /// <summary>Sweep steps and pin refreshes, once a frame.</summary>
    internal static void Tick()
    {
        // The sweep advances every frame, even while the map is closed or the feature is off, so a
        // server answers waiting clients.
        StepSweep();
        var map = Minimap.instance;
        if (map != _map)
        {
            // A new Minimap holds none of the old pins, so the list is dropped without RemovePin.
            Pins.Clear();
            _map = map;
            _wasOpen = false;
        }

        if (map == null || Player.m_localPlayer == null)
            return;
        if (!Allowed)
        {
            Clear();
            _wasOpen = false;
            return;
        }

        bool open = Minimap.IsOpen();
        bool compass = !open && Compass.WantsMapMarkers
            && Time.time >= _next + CompassRefresh;
        // Opening the map asks at once; while it stays open, every Refresh seconds.
        if ((open && (!_wasOpen || Time.time >= _next)) || compass)
        {
            _next = Time.time + Refresh;
            Ask();
        }
        _wasOpen = open;
    }

    /// <summary>Pins from this server's own list, or asked of the server.</summary>
    private static void Ask()
    {
        if (ZNet.instance == null)
            return;
        if (ZNet.instance.IsServer())
        {
            // A list younger than 4 seconds is reused instead of starting another sweep.
            if (Fresh)
                Show(_cached);
            else if (ZDOMan.instance != null)
            {
                _showWhenDone = true;
                Begin();
            }
        }
        else
        {
            var peer = ZNet.instance.GetServerPeer();
            if (peer != null && ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, RequestRpc,
                    new ZPackage());
        }
    }

    /// <summary>Extra seconds a compass waits between asks while the map is closed.</summary>
    private const float CompassRefresh = 25f;

    /// <summary>Last sweep's answer, still warm.</summary>
    private static bool Fresh => _cached != null && Time.time - _cachedAt < 4f;

    /// <summary>Starts a spread sweep, unless one is already going for this world.</summary>
    private static void Begin()
    {
        // A second ask during a sweep joins it instead of starting over.
        if (_sweeping && _sweepWorld == ZDOMan.instance)
            return;
        FindShips();
        _sweeping = true;
        _sweepWorld = ZDOMan.instance;
        _sweepIndex = 0;
        SweepFound.Clear();
    }

    /// <summary>One stride of the sweep; when it is done, the list is kept, shown and sent.</summary>
    private static void StepSweep()
    {
        if (!_sweeping)
            return;
        var world = ZDOMan.instance;
        // A world change mid-sweep abandons the sweep and its waiters, since the found ZDOs belong
        // to the old world.
        if (world == null || world != _sweepWorld)
        {
            _sweeping = false;
            _showWhenDone = false;
            _cached = null;
            SweepFound.Clear();
            Waiting.Clear();
            return;
        }
        // StepAny returns true only once the last stride is done; until then this returns and goes
        // on next frame.
        if (!ZdoSweep.StepAny(world, ShipPrefabs, ShipHashes, SweepFound,
                ref _sweepIndex))
            return;
        _sweeping = false;
        var list = Build(world);
        SweepFound.Clear();
        _cached = list;
        _cachedAt = Time.time;
        // The feature may have been switched off during the sweep; the list is kept but nobody is
        // answered.
        if (!Allowed)
        {
            _showWhenDone = false;
            Waiting.Clear();
            return;
        }
        if (_showWhenDone)
        {
            _showWhenDone = false;
            Show(list);
        }

        foreach (long peer in Waiting)
            Reply(peer, list);
        Waiting.Clear();
    }

    /// <summary>Markers for the swept ships and the world's portals.</summary>
    private static List<Marker> Build(ZDOMan world)
    {
        var list = new List<Marker>();
        for (int i = 0; i < ShipPrefabs.Length; i++)
        {
            string name = ShipLabels[i];
            int hash = ShipHashes[i];
            foreach (var zdo in SweepFound)
            {
                // Ships are grouped by prefab order; the 500 cap can leave later kinds, and
                // portals, out of the list.
                if (zdo != null && zdo.GetPrefab() == hash && list.Count < MaxMarkers)
                    list.Add(new Marker { Portal = false, Name = ShipKit.MapCode(zdo, name) ?? name,
                        Position = zdo.GetPosition() });
            }
        }

        foreach (var zdo in world.GetPortalList())
        {
            if (zdo != null && list.Count < MaxMarkers)
            {
                // A portal with no tag reads "Portal", otherwise "Portal: " and its tag.
                string tag = zdo.GetString(ZDOVars.s_tag, "");
                list.Add(new Marker { Portal = true,
                    Name = string.IsNullOrEmpty(tag) ? "Portal" : "Portal: " + tag,
                    Position = zdo.GetPosition() });
            }
        }

        return list;
    }

    /// <summary>One client's ask on a dedicated server.</summary>
    internal static void OnRequest(long sender, ZPackage pkg)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null
            || !Allowed)
            return;
        // Asks older than 60 seconds are forgotten, so the table does not grow with every client
        // ever seen.
        OldRequests.Clear();
        foreach (var some_pair in LastRequest)
            if (Time.time - some_pair.Value > 60f)
                OldRequests.Add(some_pair.Key);
        foreach (long some_key in OldRequests)
            LastRequest.Remove(some_key);
        // A client asking again within 4 seconds gets no answer at all.
        if (LastRequest.TryGetValue(sender, out float at) && Time.time - at < 4f)
            return;
        LastRequest[sender] = Time.time;
        if (Fresh)
        {
            Reply(sender, _cached);
            return;
        }

        if (ZDOMan.instance == null)
            return;
        // A client is queued once however often it asks during one sweep.
        if (!Waiting.Contains(sender))
            Waiting.Add(sender);
        Begin();
    }

    /// <summary>List back to a client.</summary>
    private static void Reply(long sender, List<Marker> list)
    {
        if (ZRoutedRpc.instance == null)
            return;
        var pkg = new ZPackage();
        // Count first, then three fields per marker in this order; OnResult reads them back in the
        // same order.
        pkg.Write(list.Count);
        foreach (var gave in list)
        {
            pkg.Write(gave.Portal);
            pkg.Write(gave.Name ?? "");
            pkg.Write(gave.Position);
        }
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, ResultRpc, pkg);
    }

    /// <summary>List sent back by the server.</summary>
    internal static void OnResult(long sender, ZPackage pkg)
    {
        var server = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
        // Only lists from the server peer are accepted, so no other client can plant pins.
        if (server == null || server.m_uid != sender || pkg == null || !Allowed)
            return;
        var list = new List<Marker>();
        // The count is capped at 500, so a larger claimed count cannot make the loop run longer.
        int size = Mathf.Min(pkg.ReadInt(), MaxMarkers);
        for (int i = 0; i < size; i++)
            list.Add(new Marker { Portal = pkg.ReadBool(), Name = pkg.ReadString(), Position = pkg.ReadVector3() });

        Show(list);
    }

    /// <summary>The old pins taken down and the list drawn anew.</summary>
    private static void Show(List<Marker> list)
    {
        var map = Minimap.instance;
        if (map == null)
            return;
        // Old pins go first, so each list replaces the last one rather than adding to it.
        Clear();
        var icon = PortalIcon();
        foreach (var gave in list)
        {
            // Portals use Icon3 with the portal build icon when found, else Icon2; ships always
            // use Icon4.
            var type = gave.Portal
                ? (icon != null ? Minimap.PinType.Icon3 : Minimap.PinType.Icon2)
                : Minimap.PinType.Icon4;
            var pin = map.AddPin(gave.Position, type,
                gave.Portal ? gave.Name : ShipKit.MapLabel(gave.Name), false, false, 0L,
                default(Splatform.PlatformUserID));
            if (pin == null)
                continue;
            if (gave.Portal && icon != null)
                pin.m_icon = icon;
            if (!gave.Portal)
            {
                pin.m_doubleSize = true;
            }

            Pins.Add(pin);
        }
    }

    /// <summary>The wooden portal's build icon, looked up once.</summary>
    private static Sprite PortalIcon()
    {
        // A lookup that found no icon is retried on each call, as a null cache looks unset.
        if (_portalIcon != null || ZNetScene.instance == null)
            return _portalIcon;
        var prefab = ZNetScene.instance.GetPrefab("portal_wood");
        var piece = prefab != null ? prefab.GetComponent<Piece>() : null;
        _portalIcon = piece != null ? piece.m_icon : null;
        return _portalIcon;
    }

    /// <summary>Takes this class's pins off the map.</summary>
    private static void Clear()
    {
        // With no pins held there is nothing to remove, and the map is not touched.
        if (Pins.Count == 0)
            return;
        var map = Minimap.instance;
        if (map != null)
        {
            foreach (var pin in Pins)
                if (pin != null)
                    map.RemovePin(pin);
        }

        Pins.Clear();
    }
}
