/*
 * BepInEx entry point. Awake runs once and in this order: it registers the settings with
 * ServerSync, registers localization, and reads the three YAML files, writing each from its
 * default first if it is missing. It then detects PlantEverything, patches the whole assembly, and
 * initializes the compatibility layers. Every frame, Update lets the range system read its keys,
 * flushes the queued soil and Cuisine work, and runs the Cuisine world setup once for each new
 * ZNet instance. OnDestroy shuts the systems down and removes this plugin's patches.
 * GroundworkSettings groups the config entries: only the farming entries are registered for sync.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using ServerSync;
using UnityEngine;

namespace Groundwork;

/// <summary>
/// The start: binds the server-authoritative settings, loads the YAML files, patches, then starts
/// the compatibility bindings once the other plugins have loaded. It also drives the per-frame
/// flushes and the once-per-world Cuisine setup.
/// </summary>
[BepInPlugin(Guid, "Groundwork", Version)]
[BepInDependency(ValheimCuisineCompat.Guid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(PathOfValheimanCompatSystem.PluginGuid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(CraftFromCompatSystem.PluginGuid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("sighsorry.CraftFrom", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(TerrainCostProviders.AzuGuid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(PlantationsSeedCompat.PluginGuid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(PlantEverythingCompatSystem.PluginGuid, BepInDependency.DependencyFlags.SoftDependency)]
public sealed class GroundworkPlugin : BaseUnityPlugin
{
    /// <summary>
    /// The Guid is also the Harmony id and the ConfigSync name, so UnpatchSelf removes only patches
    /// made under this id.
    /// </summary>
    internal const string Guid = "groundwork";
    internal const string Version = "1.0.0";
    internal const string CultivationFileName = "cultivation.yml";
    internal const string TerrainToolsFileName = "terraintools.yml";

    /// <summary>
    /// Toggle shows as Off/On in the config file instead of a bool.
    /// </summary>
    internal enum Toggle { Off, On }
    internal enum SoilDepletionMode { Off, On, ThreeByThree }

    internal static GroundworkPlugin Instance { get; private set; }
    internal static ManualLogSource ModLogger { get; private set; }
    internal static GroundworkSettings Settings { get; private set; }
    internal static ConfigSync ConfigSync { get; private set; }
    internal static string YamlConfigDirectoryPath { get; private set; }

    private Harmony harmony;
    /// <summary>
    /// Holds the ZNet instance the world setup last ran for. A different ZNet instance (a new world
    /// or session) no longer matches it, so the setup runs again.
    /// </summary>
    private ZNet worldReady;

    private void Awake()
    {
        Instance = this;
        ModLogger = Logger;
        // ConfigSync must exist before Settings, because FarmingSettings registers its entries
        // with it.
        ConfigSync = new ConfigSync(Guid) { DisplayName = "Groundwork", CurrentVersion = Version };
        Settings = new GroundworkSettings(Config, ConfigSync);
        GroundworkLocalization.Register();

        YamlConfigDirectoryPath = Path.Combine(Paths.ConfigPath, "Groundwork");
        // CreateDirectory does nothing if the folder already exists, and it makes sure the default
        // files below have somewhere to be written.
        Directory.CreateDirectory(YamlConfigDirectoryPath);
        // Unlike ReadYaml, a read failure here applies no default: the warning is logged and
        // TryApplyRules is never called.
        LoadFertilizer();
        // The file name is passed only for warnings. If reading fails, ReadYaml returns the
        // built-in default so the system still loads rules.
        GrowthOverrideSystem.Load(ReadYaml(CultivationFileName, GrowthOverrideSystem.DefaultYaml), CultivationFileName);
        TerrainToolRangeSystem.Load(ReadYaml(TerrainToolsFileName, TerrainToolRangeSystem.DefaultYaml), TerrainToolsFileName);

        // Four patch classes read this in Prepare, so it is decided before PatchAll.
        PlantEverythingCompatSystem.Detect();
        harmony = new Harmony(Guid);
        harmony.PatchAll(typeof(GroundworkPlugin).Assembly);

        // The soft dependencies load those plugins first, so their patches are in place here.
        ValheimCuisineCompat.Initialize(harmony);
        PathOfValheimanCompatSystem.Initialize(harmony);
        CraftFromCompatSystem.Initialize(harmony);
        TerrainCostProviders.Initialize();
        PlantationsSeedCompat.Initialize();
    }

    private void LoadFertilizer()
    {
        string path = Path.Combine(YamlConfigDirectoryPath, FertilizerSystem.FileName);
        try
        {
            if (!File.Exists(path)) File.WriteAllText(path, FertilizerSystem.DefaultYaml);
            FertilizerSystem.TryApplyRules(File.ReadAllText(path));
        }
        catch (IOException error)
        {
            ModLogger.LogWarning("Could not read " + FertilizerSystem.FileName + ": " + error.Message);
        }
    }

    /// <summary>Reads a YAML file of the config folder, writing its default first when it is missing.</summary>
    private static string ReadYaml(string fileName, string defaultYaml)
    {
        string path = Path.Combine(YamlConfigDirectoryPath, fileName);
        try
        {
            // On a first run the default is written out, giving an editable copy that is then read
            // back.
            if (!File.Exists(path)) File.WriteAllText(path, defaultYaml);
            return File.ReadAllText(path);
        }
        catch (IOException error)
        {
            ModLogger.LogWarning("Could not read " + fileName + ": " + error.Message);
            // The fallback is returned but not written, so the next start tries the file again.
            return defaultYaml;
        }
    }

    private void Update()
    {
        // This runs even when there is no local player; SelectedRule returns null for a null
        // player, and nothing happens.
        TerrainToolRangeSystem.Update(Player.m_localPlayer);
        SoilDepletion.Flush();
        CuisineCells.Flush();
        CuisineSoilOverlay.Flush();
        // Once per world: WorldReady waits for the Cultivator prefab and keeps its own flag.
        if (ZNet.instance && worldReady != ZNet.instance && ZNetScene.instance && ObjectDB.instance &&
            ObjectDB.instance.GetItemPrefab("Cultivator"))
        {
            // The instance is recorded before WorldReady runs, so if WorldReady throws it is not
            // retried every frame for this world.
            worldReady = ZNet.instance;
            ValheimCuisineCompat.WorldReady();
        }
    }

    private void OnDestroy()
    {
        GroundworkSeedItems.Shutdown();
        CultivationPieceIcons.Shutdown();
        PlantationsSeedCompat.Shutdown();
        CraftFromCompatSystem.Shutdown();
        TerrainCostProviders.Clear();
        PathOfValheimanCompatSystem.Shutdown();
        ValheimCuisineCompat.Shutdown();
        FertilizerOwnership.Shutdown();
        CultivatorMenuHint.Clear();
        TerrainCostHud.Clear();
        // The null check covers the case where Awake threw before Harmony was created.
        harmony?.UnpatchSelf();
        // Instance is cleared only if it still points to this plugin object.
        if (Instance == this) Instance = null;
    }
}

/// <summary>The settings, bound in the plugin's config file and ruled by the server.</summary>
internal sealed class GroundworkSettings
{
    internal readonly FarmingSettings Farming;
    internal readonly ToolSettings Tools;

    internal GroundworkSettings(ConfigFile config, ConfigSync sync)
    {
        // Only Farming receives the sync object. The Tools entries (hover hints and range keys)
        // stay local to each client.
        Farming = new FarmingSettings(config, sync);
        Tools = new ToolSettings(config);
    }

    internal sealed class FarmingSettings
    {
        internal readonly ConfigEntry<float> SeedChanceMultiplier;
        internal readonly ConfigEntry<GroundworkPlugin.Toggle> EnableFertilizer;
        internal readonly ConfigEntry<GroundworkPlugin.Toggle> ReturnForageSeed;
        internal readonly ConfigEntry<GroundworkPlugin.SoilDepletionMode> DepleteSoilOnMaturity;

        internal FarmingSettings(ConfigFile config, ConfigSync sync)
        {
            // AcceptableValueRange makes BepInEx keep the multiplier between 1 and 10.
            SeedChanceMultiplier = Synced(sync, config.Bind("Farming", "SeedChanceMultiplier", 2f,
                new ConfigDescription("Seed drop chance multiplier at farming level 100; it rises from 1 at level 0.",
                    new AcceptableValueRange<float>(1f, 10f))));
            EnableFertilizer = Synced(sync, config.Bind("Farming", "EnableFertilizer", GroundworkPlugin.Toggle.On,
                "Fertilizer items in hotbar slots 1-8 advance growth or regrowth of the aimed plant or forage."));
            ReturnForageSeed = Synced(sync, config.Bind("Farming", "ReturnForageSeed", GroundworkPlugin.Toggle.On,
                "A forage planted for one seed gives the seed back when it is uprooted."));
            DepleteSoilOnMaturity = Synced(sync, config.Bind("Farming", "DepleteSoilOnMaturity", GroundworkPlugin.SoilDepletionMode.On,
                "A crop that matures turns its cultivated ground back to untilled: one vertex (On) or 3x3 (ThreeByThree)."));
        }
    }

    internal sealed class ToolSettings
    {
        internal readonly ConfigEntry<CropHoverHintMode> CropHoverHints;
        internal readonly ConfigEntry<KeyboardShortcut> IncreaseRange;
        internal readonly ConfigEntry<KeyboardShortcut> DecreaseRange;

        internal ToolSettings(ConfigFile config)
        {
            CropHoverHints = config.Bind("Tools", "CropHoverHints", CropHoverHintMode.On,
                "Show the remaining growth when hovering a crop.");
            IncreaseRange = config.Bind("Tools", "IncreaseRange", new KeyboardShortcut(KeyCode.KeypadPlus),
                "Widens the selected hoe or cultivator piece's brush.");
            DecreaseRange = config.Bind("Tools", "DecreaseRange", new KeyboardShortcut(KeyCode.KeypadMinus),
                "Narrows the selected hoe or cultivator piece's brush.");
        }
    }

    /// <summary>
    /// Registers the entry with ConfigSync and returns it, so each Bind call can be wrapped inline.
    /// </summary>
    private static ConfigEntry<T> Synced<T>(ConfigSync sync, ConfigEntry<T> entry)
    {
        sync.AddConfigEntry(entry);
        return entry;
    }
}
