/*
 * Clones the CarrotSeeds item into a fixed set of seed and spore item prefabs, registers them in
 * the ObjectDB and ZNetScene passed to EnsureItems, and removes them again on collision or
 * Shutdown. Each clone gets its own shared item data and, when the embedded mesh and PNG resources
 * load, a custom mesh, palette material and icon. Every database, scene and item list seen is
 * remembered, so a later hash collision or Shutdown can pull a clone out of all of them. A second
 * class reads another plugin's plant table by reflection, when that plugin is loaded, and decides
 * per plant which seed, if any, is used for planting.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Groundwork;

internal static class GroundworkSeedItems
{
    private const string ResourcePrefix = "Groundwork.Seeds.";
    /// <summary>
    /// Maps each item id to the base name of its embedded resources; SetDropModel and SetVisuals
    /// append ".mesh" or ".png", so "Raspberry" opens "Groundwork.Seeds.Raspberry.mesh".
    /// </summary>
    private static readonly Dictionary<string, string> Models = new(StringComparer.Ordinal)
    {
        ["GW_SeedRaspberry"] = "Raspberry",
        ["GW_SeedBlueberry"] = "Blueberry",
        ["GW_SeedCloudberry"] = "Cloudberry",
        ["GW_SeedLingonberry"] = "Lingonberry",
        ["GW_SeedDandelion"] = "Dandelion",
        ["GW_SporeMushroom"] = "Mushroom",
        ["GW_SporeYellowMushroom"] = "YellowMushroom",
        ["GW_SporeBlueMushroom"] = "BlueMushroom",
        ["GW_SeedThistle"] = "Thistle",
        ["GW_SporeSmokePuff"] = "SmokePuff",
        ["GW_SporeFiddlehead"] = "Fiddlehead"
    };
    /// <summary>
    /// Reverse lookup used by FindCollisions to spot a foreign prefab whose name hashes to one of
    /// our ids; ToDictionary throws during type initialization if two ids ever share a hash.
    /// </summary>
    private static readonly Dictionary<int, string> NamesByHash = Models.Keys
        .ToDictionary(id => id.GetStableHashCode());
    /// <summary>
    /// Writable references to ObjectDB's private lookup tables, so clones can be inserted into and
    /// removed from them directly.
    /// </summary>
    private static readonly AccessTools.FieldRef<ObjectDB, Dictionary<int, GameObject>> ItemsByHash =
        AccessTools.FieldRefAccess<ObjectDB, Dictionary<int, GameObject>>("m_itemByHash");
    private static readonly AccessTools.FieldRef<ObjectDB, Dictionary<ItemDrop.ItemData.SharedData, GameObject>> ItemsByData =
        AccessTools.FieldRefAccess<ObjectDB, Dictionary<ItemDrop.ItemData.SharedData, GameObject>>("m_itemByData");
    /// <summary>
    /// One clone per id, reused by every later EnsureItems call until Shutdown, so each prefab is
    /// built at most once per session.
    /// </summary>
    private static readonly Dictionary<string, GameObject> Prefabs = new(StringComparer.Ordinal);
    /// <summary>
    /// Databases, scenes and item lists are kept only so Unregister can reach every place a clone
    /// was added; item lists are weak references so a discarded list is not kept alive.
    /// </summary>
    private static readonly HashSet<ObjectDB> Databases = new();
    private static readonly HashSet<ZNetScene> Scenes = new();
    private static readonly List<WeakReference<List<GameObject>>> ItemLists = new();
    /// <summary>
    /// Runtime textures, sprites, materials and meshes, destroyed in Shutdown.
    /// </summary>
    private static readonly List<UnityEngine.Object> Assets = new();
    private static readonly HashSet<string> Reported = new(StringComparer.Ordinal);
    private static GameObject _root;
    private static Material _paletteMaterial;

    internal static bool IsBuiltIn(string id)
    {
        return Models.ContainsKey(id);
    }

    /// <summary>
    /// Returns the clone only while both the database and the scene map the id's hash to it; after
    /// a collision has unregistered it, this yields null.
    /// </summary>
    internal static GameObject Resolve(string id, ObjectDB db, ZNetScene scene)
    {
        if (db == null || scene == null || !Prefabs.TryGetValue(id, out GameObject prefab) ||
            prefab == null) return null;
        int hash = id.GetStableHashCode();
        return db.GetItemPrefab(hash) == prefab && scene.GetPrefab(hash) == prefab ?
            prefab : null;
    }

    /// <summary>
    /// Safe to call repeatedly; either argument may be null, in which case only the other one is
    /// updated.
    /// </summary>
    internal static void EnsureItems(ObjectDB db, ZNetScene scene)
    {
        // Unity's overloaded equality makes destroyed objects compare equal to null, so this drops
        // databases and scenes destroyed since the last call.
        Databases.RemoveWhere(item => item == null);
        Scenes.RemoveWhere(item => item == null);
        if (db != null) Databases.Add(db);
        if (scene != null) Scenes.Add(scene);

        // The database is tried first and the scene second; without a template nothing is
        // registered and no warning is logged.
        GameObject template = db == null ? null : db.GetItemPrefab("CarrotSeeds");
        if (template == null && scene != null) template = scene.GetPrefab("CarrotSeeds");
        if (template == null) return;
        // CreatePrefab replaces the template's item data and the clones are added to the scene's
        // networked prefab list, so both components are required.
        if (template.GetComponent<ItemDrop>()?.m_itemData?.m_shared == null ||
            template.GetComponent<ZNetView>() == null)
        {
            WarnOnce("template", "Cannot register seeds: CarrotSeeds is not a networked item prefab.");
            return;
        }
        if (db != null)
        {
            // Dead references are pruned first; the live list is then added only once, compared by
            // reference.
            ItemLists.RemoveAll(reference => !reference.TryGetTarget(out _));
            if (!ItemLists.Exists(reference =>
                reference.TryGetTarget(out List<GameObject> list) && list == db.m_items))
            {
                ItemLists.Add(new WeakReference<List<GameObject>>(db.m_items));
            }
        }

        // Collisions are gathered from all lists before any clone is added, so the loop below
        // checks every id against the same snapshot.
        var collisions = new HashSet<int>();
        if (db != null) FindCollisions(db.m_items, collisions);
        if (scene != null)
        {
            FindCollisions(scene.m_prefabs, collisions);
            FindCollisions(scene.m_nonNetViewPrefabs, collisions);
        }

        foreach (KeyValuePair<string, string> model in Models)
        {
            string id = model.Key;
            int hash = id.GetStableHashCode();
            Prefabs.TryGetValue(id, out GameObject prefab);
            GameObject existingDatabase = db == null ? null : db.GetItemPrefab(hash);
            GameObject existingScene = scene == null ? null : scene.GetPrefab(hash);
            // Any other object already using the hash, either listed or in a lookup table, blocks
            // the id; an earlier registered clone is then pulled from every tracked database and
            // scene but kept in Prefabs, so a later call can register it again once the conflict
            // is gone.
            if (collisions.Contains(hash) || existingDatabase != null && existingDatabase != prefab ||
                existingScene != null && existingScene != prefab)
            {
                if (prefab != null) Unregister(prefab);
                WarnOnce("collision:" + id,
                    "Cannot register seed '" + id + "': its prefab name or stable hash is already in use.");
                continue;
            }
            // Clones are built lazily, only after the id passed the collision check.
            if (prefab == null)
            {
                prefab = CreatePrefab(id, model.Value, template);
                Prefabs[id] = prefab;
            }

            if (db != null)
            {
                // The Contains check keeps repeated calls from duplicating the list entry; the
                // dictionary writes simply overwrite.
                if (!db.m_items.Contains(prefab)) db.m_items.Add(prefab);
                ItemsByHash(db)[hash] = prefab;
                // Keyed by the new SharedData instance from CreatePrefab, never the template's.
                ItemsByData(db)[prefab.GetComponent<ItemDrop>().m_itemData.m_shared] = prefab;
            }

            if (scene != null)
            {
                if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
                GameAccess.NamedPrefabs(scene)[hash] = prefab;
            }
        }
    }

    /// <summary>
    /// A listed prefab counts as a collision when its name hashes to one of our ids and it is not
    /// the clone currently tracked for that id, so our own clone, still listed from an earlier
    /// call, is not flagged.
    /// </summary>
    private static void FindCollisions(List<GameObject> listed, HashSet<int> collisions)
    {
        foreach (GameObject prefab in listed)
        {
            if (prefab == null) continue;
            int hash = prefab.name.GetStableHashCode();
            if (NamesByHash.TryGetValue(hash, out string id) &&
                (!Prefabs.TryGetValue(id, out GameObject tracked) || tracked != prefab))
            {
                collisions.Add(hash);
            }
        }
    }

    private static GameObject CreatePrefab(string id, string model, GameObject template)
    {
        if (_root == null)
        {
            // Keeping the parent inactive holds the clones out of the world, and DontDestroyOnLoad
            // keeps them across scene loads.
            _root = new GameObject("Groundwork seed prefabs");
            _root.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_root);
        }
        GameObject prefab = UnityEngine.Object.Instantiate(template, _root.transform, false);
        // Naming the clone after its id makes prefab.name hash to the registered hash, which
        // FindCollisions and Unregister depend on.
        prefab.name = id;
        // Instantiated prefabs inherit an already-inactive parent. Scene-local
        // placements created at bootstrap need an active drop prefab; the
        // private template parent keeps clones out of the world.
        prefab.SetActive(true);
        ItemDrop itemDrop = prefab.GetComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData template_shared = itemDrop.m_itemData.m_shared;
        // A fresh SharedData leaves the template item untouched; only stack size, weight and icons
        // are copied, and the icon array is cloned so it is not shared. For "GW_SeedRaspberry" the
        // name becomes "$groundwork_item_gw_seedraspberry".
        ItemDrop.ItemData.SharedData shared = new ItemDrop.ItemData.SharedData
        {
            m_name = "$groundwork_item_" + id.ToLowerInvariant(),
            m_description = id.StartsWith("GW_Spore", StringComparison.Ordinal) ?
                "$groundwork_item_spore_description" : "$groundwork_item_seed_description",
            m_itemType = ItemDrop.ItemData.ItemType.Material,
            m_maxStackSize = template_shared.m_maxStackSize,
            m_weight = template_shared.m_weight,
            m_icons = (Sprite[])template_shared.m_icons.Clone(),
            m_variants = 1
        };
        // The drop prefab points at the clone itself, not at the template.
        itemDrop.m_itemData = new ItemDrop.ItemData
        {
            m_shared = shared,
            m_dropPrefab = prefab
        };
        // Every explicit throw in the loaders happens before the prefab is changed, so on failure
        // the clone keeps the template's renderers, icons and collider.
        try
        {
            SetDropModel(prefab, model, shared);
        }
        catch (Exception error)
        {
            WarnOnce("visual:" + id, "Using the vanilla seed model for '" + id + "': " +
                     error.GetBaseException().Message);
        }
        return prefab;
    }

    /// <summary>
    /// The resource is a 4-byte tag, a 2-byte triangle count, min and max bounds as six floats,
    /// then per triangle one palette byte and three vertices of three floats.
    /// </summary>
    private static void SetDropModel(GameObject prefab, string model, ItemDrop.ItemData.SharedData shared)
    {
        using (var reader = new BinaryReader(OpenResource(model + ".mesh")))
        {
            if (reader.ReadUInt32() != 0x32535747) // GWS2
                throw new InvalidDataException(model + " mesh header");
            int triangles = reader.ReadUInt16();
            // The header is 4 + 2 + 24 = 30 bytes and each triangle 1 + 36 = 37, so 100 triangles
            // need exactly 3730 bytes; the upper bound keeps the vertex count within 65535, the
            // limit of Unity's default 16-bit mesh indices.
            if (triangles == 0 || triangles > ushort.MaxValue / 3 ||
                reader.BaseStream.Length != 30 + 37L * triangles)
            {
                throw new InvalidDataException(model + " mesh size");
            }
            Vector3 min = ReadVector(reader);
            Vector3 max = ReadVector(reader);
            Vector3 size = max - min;
            // Written with negations so NaN extents fail too; each extent must be positive and the
            // diagonal shorter than one unit.
            if (!(size.x > 0) || !(size.y > 0) || !(size.z > 0) || !(size.sqrMagnitude < 1f))
                throw new InvalidDataException(model + " mesh bounds");

            // Null graphics test-suite devices have no renderable palette.
            // Keep the collider and drop behavior in that case.
            if (UnityEngine.SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
                SetVisuals(prefab, model, shared, ReadMesh(reader, model, triangles));

            // The collider is resized even when visuals were skipped: min (-0.1, 0, -0.1) and max
            // (0.1, 0.2, 0.1) give center (0, 0.1, 0) and size 0.2 on each axis.
            if (prefab.TryGetComponent(out BoxCollider collider))
            {
                collider.center = min + size * .5f;
                collider.size = size;
            }
        }
    }

    /// <summary>
    /// Builds the icon sprite and the shared palette material, hides the template's renderers and
    /// adds the new mesh under a fresh attach child.
    /// </summary>
    private static void SetVisuals(GameObject prefab, string model, ItemDrop.ItemData.SharedData shared, Mesh mesh)
    {
        Texture2D iconTexture = ReadTexture(model, FilterMode.Bilinear);
        // Pivot at the centre, 100 pixels per unit and a full-rect sprite mesh.
        Sprite sprite = Track(Sprite.Create(iconTexture,
            new Rect(0, 0, iconTexture.width, iconTexture.height),
            new Vector2(.5f, .5f), 100f, 0, SpriteMeshType.FullRect));
        sprite.name = prefab.name;
        if (_paletteMaterial == null)
        {
            // Falls back from Standard to the legacy diffuse shader and then to the template
            // renderer's own shader, throwing only when all three are missing.
            Shader shader = Shader.Find("Standard") ??
                            Shader.Find("Legacy Shaders/Diffuse") ??
                            prefab.GetComponentInChildren<MeshRenderer>(true)?.sharedMaterial?.shader ??
                            throw new InvalidOperationException("No shader for the seed palette.");
            // Point filtering makes each palette cell sample one flat colour without blending into
            // its neighbours.
            Texture2D palette = ReadTexture("Palette", FilterMode.Point);
            _paletteMaterial = Track(new Material(shader)
            {
                name = "Groundwork seed palette",
                mainTexture = palette
            });
            if (_paletteMaterial.HasProperty("_Glossiness"))
                _paletteMaterial.SetFloat("_Glossiness", .12f);
        }

        // LOD groups are disabled along with every template renderer, leaving the new mount as the
        // only visible mesh.
        var lodGroups = prefab.GetComponentsInChildren<LODGroup>(true);
        foreach (LODGroup lodGroup in lodGroups) lodGroup.enabled = false;
        foreach (MeshRenderer renderer in prefab.GetComponentsInChildren<MeshRenderer>(true))
            renderer.enabled = false;
        foreach (SkinnedMeshRenderer renderer in prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            renderer.enabled = false;
        // Vanilla seed prefabs already contain an `attach` mount. A clone cannot
        // keep that name under the same parent, and it is not a renderer/collider.
        Transform existingAttach = prefab.transform.Find("attach");
        if (existingAttach != null) existingAttach.name = "Groundwork template attach";
        var mount = new GameObject("attach") { layer = prefab.layer };
        mount.transform.SetParent(prefab.transform, false);
        mount.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer drop = mount.AddComponent<MeshRenderer>();
        drop.sharedMaterial = _paletteMaterial;
        // Icons are replaced only here, after everything else succeeded.
        shared.m_icons = new[] { sprite };
    }

    /// <summary>
    /// The resource is copied into memory because LoadImage takes a byte array; the 2x2 texture is
    /// resized by LoadImage, and passing true discards the CPU-side copy after upload.
    /// </summary>
    private static Texture2D ReadTexture(string name, FilterMode filter)
    {
        using (Stream source = OpenResource(name + ".png"))
        using (var bytes = new MemoryStream())
        {
            source.CopyTo(bytes);
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
            {
                name = name,
                filterMode = filter,
                wrapMode = TextureWrapMode.Clamp
            };
            // Tracked before decoding, so the texture is destroyed in Shutdown even when LoadImage
            // fails.
            Track(texture);
            if (!ImageConversion.LoadImage(texture, bytes.ToArray(), true))
                throw new InvalidDataException(name + ".png");
            return texture;
        }
    }

    private static Vector3 ReadVector(BinaryReader reader)
    {
        return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    }

    /// <summary>
    /// Vertices are not shared: each triangle gets three vertices of its own with indices 0, 1, 2,
    /// 3 and so on, so RecalculateNormals yields flat faces.
    /// </summary>
    private static Mesh ReadMesh(BinaryReader reader, string name, int triangles)
    {
        var vertices = new Vector3[triangles * 3];
        var uvs = new Vector2[vertices.Length];
        var indices = new int[vertices.Length];
        for (int i = 0; i < vertices.Length;)
        {
            int paletteIndex = reader.ReadByte();
            if (paletteIndex >= 64)
                throw new InvalidDataException(name + " palette index");
            // The 64 palette entries form an 8x8 grid and each UV hits a cell centre: index 10 is
            // column 2, row 1, giving (0.3125, 0.1875).
            var uv = new Vector2((paletteIndex % 8 + .5f) / 8, (paletteIndex / 8 + .5f) / 8);
            for (int corner = 0; corner < 3; corner++)
            {
                vertices[i] = ReadVector(reader);
                uvs[i] = uv;
                indices[i] = i;
                ++i;
            }
        }

        var mesh = Track(new Mesh { name = name, vertices = vertices, uv = uvs, triangles = indices });
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// A missing resource throws FileNotFoundException, which CreatePrefab catches and logs once.
    /// </summary>
    private static Stream OpenResource(string name)
    {
        return typeof(GroundworkSeedItems).Assembly.GetManifestResourceStream(ResourcePrefix + name) ??
               throw new FileNotFoundException(ResourcePrefix + name);
    }

    private static T Track<T>(T asset) where T : UnityEngine.Object
    {
        Assets.Add(asset);
        return asset;
    }

    /// <summary>
    /// Only entries that still point at this prefab are removed, so a foreign prefab that took the
    /// same hash is left in place.
    /// </summary>
    private static void Unregister(GameObject prefab)
    {
        int hash = prefab.name.GetStableHashCode();
        ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
        foreach (WeakReference<List<GameObject>> reference in ItemLists)
            if (reference.TryGetTarget(out List<GameObject> list)) list.Remove(prefab);
        foreach (ObjectDB db in Databases)
        {
            if (db == null) continue;
            if (db.GetItemPrefab(hash) == prefab) ItemsByHash(db).Remove(hash);
            if (db.GetItemPrefab(shared) == prefab) ItemsByData(db).Remove(shared);
        }
        foreach (ZNetScene scene in Scenes)
        {
            if (scene == null) continue;
            scene.m_prefabs.Remove(prefab);
            if (scene.GetPrefab(hash) == prefab) GameAccess.NamedPrefabs(scene).Remove(hash);
        }
    }

    /// <summary>
    /// Destroying the root also destroys every clone under it; afterwards EnsureItems starts over
    /// with fresh clones and warnings can be logged again.
    /// </summary>
    internal static void Shutdown()
    {
        foreach (GameObject prefab in Prefabs.Values)
            if (prefab != null) Unregister(prefab);
        Prefabs.Clear();
        Databases.Clear();
        Scenes.Clear();
        ItemLists.Clear();

        if (_root != null) UnityEngine.Object.Destroy(_root);
        _root = null;
        foreach (UnityEngine.Object asset in Assets)
            if (asset != null) UnityEngine.Object.Destroy(asset);
        Assets.Clear();
        _paletteMaterial = null;
        Reported.Clear();
    }

    /// <summary>
    /// Keys such as "collision:GW_SeedThistle" make repeated EnsureItems calls log each problem
    /// once until Shutdown clears them.
    /// </summary>
    private static void WarnOnce(string key, string message)
    {
        if (Reported.Add(key)) GroundworkPlugin.ModLogger.LogWarning(message);
    }
}

internal static class PlantationsSeedCompat
{
    internal const string PluginGuid = "radamanto.Plantations";
    /// <summary>
    /// Vanilla is keyed case-insensitively by the pickable prefab name; Exclusive holds piece and
    /// seedling names that belong only to the other plugin.
    /// </summary>
    private static readonly Dictionary<string, Species> Vanilla = new(StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> Exclusive = new(StringComparer.OrdinalIgnoreCase);
    private static Action<string> _warn;
    private static BepInEx.Configuration.ConfigFile _config;
    /// <summary>
    /// Set when binding failed; then TryGetVanillaSetting returns false and PlantingSeed returns
    /// null.
    /// </summary>
    private static bool _unknown;

    /// <summary>
    /// Does nothing unless the plugin with PluginGuid is loaded; on any failure Shutdown rolls back
    /// partial state before _unknown is set, because Shutdown itself clears _unknown.
    /// </summary>
    internal static void Initialize()
    {
        if (!Chainloader.PluginInfos.TryGetValue(PluginGuid, out PluginInfo plugin)) return;
        _warn = GroundworkPlugin.ModLogger.LogWarning;
        try
        {
            Bind(plugin.Instance.GetType().Assembly);
            _config = plugin.Instance.Config;
            _config.SettingChanged += OnSettingChanged;
        }
        catch (Exception error)
        {
            Shutdown();
            _unknown = true;
            GroundworkPlugin.ModLogger.LogWarning(
                "Plantations seed settings unavailable. Groundwork yields seed drops: " +
                error.GetBaseException().Message);
        }
    }

    private static void OnSettingChanged(object sender, BepInEx.Configuration.SettingChangedEventArgs args)
    {
        // Only bool settings matter; polling each species lets Enabled notice a changed value and
        // invalidate seed providers.
        if (args.ChangedSetting.SettingType != typeof(bool)) return;

        foreach (Species species in Vanilla.Values) species.Enabled();
    }

    /// <summary>
    /// Each field is checked for type and for being an instance field, and All must be a non-empty
    /// static array of definitions, else MissingFieldException; a duplicate pickable name or a
    /// throwing setting also ends binding with an exception.
    /// </summary>
    internal static void Bind(Assembly assembly)
    {
        Type definitions = assembly.GetType("Plantations.PlantDefinitions", true);
        Type definition = assembly.GetType("Plantations.PlantDefinition", true);

        FieldInfo Field(string name, Type type)
        {
            FieldInfo field = AccessTools.DeclaredField(definition, name);
            if (field == null || field.FieldType != type || field.IsStatic)
                throw new MissingFieldException(definition.FullName, name);
            return field;
        }

        FieldInfo enabled = Field("VanillaSeedDropEnabled", typeof(Func<bool>));
        FieldInfo pickable = Field("VanillaPickable", typeof(string));
        FieldInfo seed = Field("SeedPrefab", typeof(string));
        FieldInfo piece = Field("PiecePrefab", typeof(string));
        FieldInfo seedling = Field("SeedlingPrefab", typeof(string));

        FieldInfo all = AccessTools.DeclaredField(definitions, "All");
        if (all?.FieldType != definition.MakeArrayType() || !all.IsStatic ||
            !(all.GetValue(null) is Array plants) || plants.Length == 0)
        {
            throw new MissingFieldException(definitions.FullName, "All");
        }

        foreach (object plant in plants)
        {
            var setting = (Func<bool>)enabled.GetValue(plant);
            Vanilla.Add((string)pickable.GetValue(plant),
                new Species((string)seed.GetValue(plant), setting));
            Exclusive.Add((string)piece.GetValue(plant));
            Exclusive.Add((string)seedling.GetValue(plant));
        }
    }

    /// <summary>
    /// The out value is the species' Enabled method, so callers re-read the live setting; false is
    /// returned after a failed bind or for the other plugin's own pieces and seedlings.
    /// </summary>
    internal static bool TryGetVanillaSetting(string plant, out Func<bool> enabled)
    {
        enabled = Vanilla.TryGetValue(plant, out Species species) ? species.Enabled : null;
        return !_unknown && !Exclusive.Contains(plant);
    }

    /// <summary>
    /// A species whose setting broke reports enabled and is also unavailable, so it returns null;
    /// without an enabled species the Groundwork seed is used unless that other compat system is
    /// present but cannot coordinate seed drops.
    /// </summary>
    internal static string PlantingSeed(string plant, string groundworkSeed)
    {
        if (_unknown) return null;
        if (Vanilla.TryGetValue(plant, out Species species) && species.Enabled())
            return species.Unavailable ? null : species.Seed;
        if (PathOfValheimanCompatSystem.IsPresent && !PathOfValheimanCompatSystem.CanCoordinateSeedDrops)
            return null;
        return groundworkSeed;
    }

    /// <summary>
    /// Ignores the setting and the failed-bind flag.
    /// </summary>
    internal static string RegisteredSeed(string plant)
    {
        return Vanilla.TryGetValue(plant, out Species species) ? species.Seed : null;
    }

    internal static void Shutdown()
    {
        if (_config != null) _config.SettingChanged -= OnSettingChanged;
        _config = null;
        Vanilla.Clear();
        Exclusive.Clear();
        _unknown = false;
        _warn = null;
    }

    private sealed class Species
    {
        private readonly Func<bool> _enabled;

        internal readonly string Seed;
        private bool _lastEnabled;

        public Species(string seed, Func<bool> enabled)
        {
            _enabled = enabled;
            Seed = seed;
            // Reading the setting once here keeps the first Enabled call from reporting a change.
            _lastEnabled = _enabled();
        }

        internal bool Unavailable { get; private set; }

        /// <summary>
        /// After the first exception the species is marked unavailable and returns true from then
        /// on without calling the delegate again; seed providers are invalidated on every value
        /// change and on that failure.
        /// </summary>
        internal bool Enabled()
        {
            if (Unavailable) return true;
            try
            {
                bool enabled = _enabled();
                if (_lastEnabled != enabled)
                {
                    _lastEnabled = enabled;
                    CultivationSystem.InvalidateSeedProviders();
                }
                return enabled;
            }
            catch (Exception error)
            {
                Unavailable = true;
                CultivationSystem.InvalidateSeedProviders();
                _warn?.Invoke("Plantations setting for " + Seed +
                              " became unavailable. Skipping its cultivation recipe: " +
                              error.GetBaseException().Message);
                return true;
            }
        }
    }
}
