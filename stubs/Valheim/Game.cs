// Stand-in for the game's session objects: Game (the player profile), PlayerProfile (a character: its name and its
// own id, kept in the character's save characters_local/<name>.fch), Localization,
// Menu (the pause menu), MessageHud (records and prints the messages shown), and GameStart, the
// stand-in's own way in (not the game's API) that the host calls to start a dedicated server, a
// client of one, or a host with a local player, the way the game's start menu would.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

public partial class PlayerProfile
{
    private readonly string m_playerName;
    public readonly Dictionary<string, float> m_itemCraftStats = new Dictionary<string, float>();
    private long m_playerID;
    public PlayerProfile(string playerName) { m_playerName = playerName; }
    public string GetName() => m_playerName;
    /// <summary>The character's own id, the same from one session to the next: read from its save, made at random when it has none.</summary>
    public long GetPlayerID()
    {
        if (m_playerID != 0L) return m_playerID;
        string path = Path.Combine(Application.persistentDataPath, "characters_local", m_playerName + ".fch");
        if (File.Exists(path)) return m_playerID = long.Parse(File.ReadAllText(path));
        m_playerID = ZNet.NewUID();
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, m_playerID.ToString());
        return m_playerID;
    }
    public void IncrementStatItemCraft(string prefabName, float amount = 1f, bool cheated = false)
    {
        m_itemCraftStats.TryGetValue(prefabName, out float n);
        m_itemCraftStats[prefabName] = n + amount;
    }
}

public partial class Game : MonoBehaviour
{
    public static Game instance;
    private PlayerProfile m_playerProfile = new PlayerProfile("Stranger");
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public PlayerProfile GetPlayerProfile() => m_playerProfile;
    public void SetProfile(PlayerProfile profile) => m_playerProfile = profile;
}

public partial class Localization
{
    private static Localization s_instance;
    public static Localization instance => s_instance ??= new Localization();
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    public void AddWord(string key, string value) => m_translations[key] = value;
    /// <summary>Replaces each $token with its word; unknown tokens stay as they are.</summary>
    public string Localize(string text) => text == null ? null : Regex.Replace(text, @"\$[A-Za-z0-9_]+", m => m_translations.TryGetValue(m.Value.Substring(1), out string w) ? w : m.Value);
}

public partial class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    public readonly List<(MessageType type, string text)> m_shown = new List<(MessageType, string)>();
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        string shown = Localization.instance.Localize(text);
        m_shown.Add((type, shown));
        Debug.Log("[Message:" + type + "] " + shown);
    }
}

public partial class Menu : MonoBehaviour
{
    public static Menu instance;
    public RectTransform menuEntriesParent;
    public GameObject m_settingsButton;
    private GameObject m_root;

    private void Awake()
    {
        instance = this;
        m_root = new GameObject("MenuRoot", typeof(RectTransform));
        m_root.transform.SetParent(transform, false);
        GameObject entries = new GameObject("MenuEntries", typeof(RectTransform));
        entries.transform.SetParent(m_root.transform, false);
        menuEntriesParent = (RectTransform)entries.transform;
        foreach (string entry in new[] { "Continue", "Settings", "Logout", "Exit" })
        {
            GameObject button = new GameObject(entry, typeof(RectTransform));
            button.AddComponent<Button>();
            button.transform.SetParent(menuEntriesParent, false);
            if (entry == "Settings") m_settingsButton = button;
        }
        m_root.SetActive(false);
    }
    private void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance != null && instance.m_root.activeSelf;
    public void Show() => m_root.SetActive(true);
    public void Hide() => m_root.SetActive(false);
}

/// <summary>
/// Stand-in's own entry (not the game's API): starts the game in a role, as the start menu does.
/// A dedicated server has ZNet and the world; a client and a host also have a local player (a client's spawns
/// once it has joined: Game.Spawn.cs), the pause menu and the message HUD.
/// </summary>
public static partial class GameStart
{
    public enum Role { Server, Client, Host }
    private static GameObject s_menuRoot, s_gameRoot;

    /// <summary>The start menu's own item database, created once (its Awake runs as the menu scene loads).</summary>
    public static ObjectDB MenuObjectDB
    {
        get
        {
            if (s_menuRoot == null)
            {
                s_menuRoot = new GameObject("_StartMenu");
                s_menuRoot.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(s_menuRoot);
                s_menuRoot.AddComponent<ObjectDB>().m_items.AddRange(GameContent.Items);
                s_menuRoot.SetActive(true);
            }
            return s_menuRoot.GetComponent<ObjectDB>();
        }
    }

    public static void Start(Role role, int port, string playerName = "Stranger", string worldName = "StandInWorld")
    {
        Stop();
        ObjectDB menuDb = MenuObjectDB;
        ZNet.m_isServer = role != Role.Client;
        ZNet.m_openServer = true;
        ZNet.m_serverHost = "127.0.0.1";
        ZNet.m_serverPort = port;
        ZNet.m_worldName = worldName;

        s_gameRoot = new GameObject("_GameMain");
        s_gameRoot.SetActive(false);
        ZNetScene scene = s_gameRoot.AddComponent<ZNetScene>();
        scene.m_prefabs.AddRange(GameContent.Items);
        scene.m_prefabs.AddRange(GameContent.Prefabs);
        // The tools' terrain strokes are prefabs too, without a ZNetView.
        foreach (GameObject tool in GameContent.Items)
            foreach (GameObject piece in tool.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces?.m_pieces ?? new List<GameObject>())
                if (piece != null && piece.GetComponent<TerrainOp>() != null && !scene.m_nonNetViewPrefabs.Contains(piece)) scene.m_nonNetViewPrefabs.Add(piece);
        s_gameRoot.AddComponent<ObjectDB>();
        Game game = s_gameRoot.AddComponent<Game>();
        game.m_playerPrefab = GameContent.PlayerPrefab;
        s_gameRoot.AddComponent<ZoneSystem>().m_zonePrefab = GameContent.ZonePrefab;
        s_gameRoot.AddComponent<ClutterSystem>();
        s_gameRoot.AddComponent<EnvMan>();
        s_gameRoot.AddComponent<RandEventSystem>();
        if (role != Role.Server)
        {
            s_gameRoot.AddComponent<MessageHud>();
            s_gameRoot.AddComponent<Hud>();
            s_gameRoot.AddComponent<Menu>();
            s_gameRoot.AddComponent<Console>();
            s_gameRoot.AddComponent<Minimap>();
            s_gameRoot.AddComponent<Tutorial>();
            s_gameRoot.AddComponent<StoreGui>();
            s_gameRoot.AddComponent<TextInput>();
            s_gameRoot.AddComponent<InventoryGui>();
            s_gameRoot.AddComponent<Chat>();
            s_gameRoot.AddComponent<MusicMan>();
            new GameObject("_GameCamera", typeof(Camera)) { tag = "MainCamera" }.transform.SetParent(s_gameRoot.transform, false);
            s_gameRoot.transform.Find("_GameCamera").gameObject.AddComponent<GameCamera>();
        }
        s_gameRoot.SetActive(true);
        game.SetProfile(new PlayerProfile(playerName));
        ObjectDB.instance.CopyOtherDB(menuDb);

        GameObject netGo = new GameObject("_ZNet");
        netGo.transform.SetParent(s_gameRoot.transform, false);
        netGo.SetActive(false);
        ZNet net = netGo.AddComponent<ZNet>();
        netGo.SetActive(true);
        new ZDOMan(ZNet.GetUID());
        WorldGenerator.instance = new WorldGenerator();
        new ZRoutedRpc(ZNet.m_isServer).SetUID(ZNet.GetUID());

        if (role != Role.Server)
        {
            GameObject playerGo = new GameObject("Player");
            playerGo.transform.SetParent(s_gameRoot.transform, false);
            // As the player prefab's, the player's view is not persistent: a world save does not keep the player.
            playerGo.AddComponent<ZNetView>().GetZDO().Persistent = false;
            Player.AddBody(playerGo);
            Player player = playerGo.AddComponent<Player>();
            player.SetPlayerName(playerName);
            player.SetLocalPlayer();
            if (role == Role.Client) game.SpawnOnJoin();
            else player.OnSpawned();
        }
    }

    /// <summary>Leaves the game: ZNet shuts down and the game's objects are destroyed.</summary>
    public static void Stop()
    {
        if (s_gameRoot == null) return;
        ZNet.instance?.Shutdown();
        UnityEngine.Object.DestroyImmediate(s_gameRoot);
        s_gameRoot = null;
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
        WorldGenerator.instance = null;
    }
}
