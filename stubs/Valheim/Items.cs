// Stand-in for the game's item database: ObjectDB (item prefabs by name and hash), ItemDrop with its
// ItemData/SharedData, and GameContent, which builds the vanilla prefabs the code names from the
// small data file content.json (the game's own content is not rebuilt).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }
    private void OnDestroy() { if (instance == this) instance = null; }

    public void CopyOtherDB(ObjectDB other)
    {
        // Only items and recipes are copied, whereas the game's CopyOtherDB also takes the other
        // database's status effects.
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        UpdateRegisters();
    }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
            if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
        RegisterData();
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject go) ? go : null;
}

public partial class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
}

public partial class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    private void Awake()
    {
        if (m_itemData.m_dropPrefab == null) m_itemData.m_dropPrefab = ObjectDB.instance?.GetItemPrefab(Utils.GetPrefabName(gameObject));
        // Every item of a kind shares its prefab's shared data.
        ItemDrop prefab = m_itemData.m_dropPrefab != null && m_itemData.m_dropPrefab != gameObject ? m_itemData.m_dropPrefab.GetComponent<ItemDrop>() : null;
        if (prefab != null) m_itemData.m_shared = prefab.m_itemData.m_shared;
    }

    public partial class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo = 9, Customization, Legs, Hidden, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft, AmmoNonEquipable, Trinket, Trophy, Hands }

        public partial class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public int m_maxQuality = 1;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public bool m_teleportable = true;
            public int m_value;
            public Sprite[] m_icons = Array.Empty<Sprite>();
        }
    }
}

/// <summary>Stand-in: builds the vanilla prefabs named in content.json once, under an inactive root.</summary>
public static partial class GameContent
{
    private static GameObject s_root;
    private static readonly List<GameObject> s_items = new List<GameObject>();

    public static GameObject Root { get { Load(); return s_root; } }
    public static IReadOnlyList<GameObject> Items { get { Load(); return s_items; } }

    private static void Load()
    {
        if (s_root != null) return;
        s_root = new GameObject("_VanillaPrefabs");
        s_root.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(s_root);
        using Stream stream = typeof(GameContent).Assembly.GetManifestResourceStream("content.json");
        JObject data = JObject.Parse(new StreamReader(stream).ReadToEnd());
        foreach (JObject item in data["items"].Cast<JObject>())
        {
            GameObject go = new GameObject((string)item["name"]);
            go.transform.SetParent(s_root.transform, false);
            go.AddComponent<ZNetView>();
            ItemDrop drop = go.AddComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            shared.m_name = (string)item["m_name"];
            shared.m_maxStackSize = (int)item["m_maxStackSize"];
            shared.m_weight = (float)item["m_weight"];
            shared.m_itemType = Enum.Parse<ItemDrop.ItemData.ItemType>((string)item["m_itemType"]);
            shared.m_value = (int?)item["m_value"] ?? 0;
            drop.m_itemData.m_dropPrefab = go;
            s_items.Add(go);
        }
        LoadWorld(data);
        LoadCombat(data);
    }

    static partial void LoadWorld(JObject data);
    static partial void LoadCombat(JObject data);
}
