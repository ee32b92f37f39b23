using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using YamlDotNet.Serialization;

namespace Groundwork;

/// <summary>
/// Planting forage with the cultivator. Each cultivation entry of the YAML turns a forage pickable
/// into a cultivator piece that costs one seed. A placed one is marked planted, kept persistent and
/// starts its first regrowth cycle; the cultivator may uproot it (and wild forage of entries that
/// allow it), and the server hands its seed back when it is uprooted.
/// </summary>
internal static class CultivationSystem
{
    /// <summary>One forage the cultivator plants, as written in the cultivation YAML.</summary>
    internal sealed class Entry
    {
        /// <summary>The forage pickable prefab that is planted.</summary>
        public string Prefab { get; set; }
        /// <summary>The seed item planting costs (one per plant) and harvesting may drop.</summary>
        public string Seed { get; set; }
        /// <summary>"wild, planted" drop chances of the seed, each 0 to 1.</summary>
        public string SeedDropChance { get; set; }
        /// <summary>A planted one regrows only on cultivated ground.</summary>
        public bool RequiresSoil { get; set; }
        /// <summary>Wild ones may be uprooted with the cultivator too.</summary>
        public bool RemoveWild { get; set; }

        [YamlIgnore] internal CultivationSeedSystem.SeedRule SeedDrop { get; set; }
    }

    internal static readonly int PlantedKey = "Groundwork.Cultivation.Planted".GetStableHashCode();

    private static readonly AccessTools.FieldRef<Pickable, long> PickedTime =
        AccessTools.FieldRefAccess<Pickable, long>("m_pickedTime");
    private static List<Entry> entries = new();
    private static readonly Dictionary<int, Entry> ByPrefab = new();
    /// <summary>Prefabs given a Piece here, and the pieces currently in the cultivator's table.</summary>
    private static readonly HashSet<GameObject> Converted = new();
    private static readonly HashSet<string> Managed = new(StringComparer.Ordinal);
    private static readonly HashSet<string> NaturalRemoval = new(StringComparer.Ordinal);
    private static readonly HashSet<string> Reported = new(StringComparer.Ordinal);

    internal static void SetEntries(List<Entry> loaded)
    {
        entries = loaded;
        ByPrefab.Clear();
        foreach (Entry entry in loaded) ByPrefab[entry.Prefab.GetStableHashCode()] = entry;
        RefreshNaturalRemovalConfig();
        if (ObjectDB.instance && ZNetScene.instance) OnContentLoaded(ObjectDB.instance, ZNetScene.instance);
    }

    /// <summary>After the item database or the scene (re)loads: seed items, seed drop rules, then the cultivator pieces.</summary>
    internal static void OnContentLoaded(ObjectDB db, ZNetScene scene)
    {
        GroundworkSeedItems.EnsureItems(db, scene);
        if (!db || !scene) return;
        CultivationSeedSystem.ClearRules();
        foreach (Entry entry in entries)
        {
            GameObject plant = scene.GetPrefab(entry.Prefab);
            if (plant == null)
            {
                WarnOnce("missing:" + entry.Prefab, "Cultivation '" + entry.Prefab + "': no such prefab.");
                continue;
            }
            CultivationSeedSystem.Register(entry, plant, db, scene);
        }
        RefreshAvailablePieces();
    }

    internal static void InvalidateSeedProviders() => RefreshAvailablePieces();

    /// <summary>Rebuilds the cultivator's forage pieces from the entries and each one's current seed provider.</summary>
    internal static void RefreshAvailablePieces()
    {
        ObjectDB db = ObjectDB.instance;
        ZNetScene scene = ZNetScene.instance;
        PieceTable table = CultivatorPieces(db);
        if (!table || !scene) return;
        foreach (string name in Managed)
        {
            GameObject old = scene.GetPrefab(name);
            if (old) table.m_pieces.Remove(old);
        }
        Managed.Clear();
        if (!GrowthOverrideSystem.UsesCultivationYaml) return;
        foreach (Entry entry in entries)
        {
            GameObject plant = scene.GetPrefab(entry.Prefab);
            Pickable pickable = plant ? plant.GetComponent<Pickable>() : null;
            string seedName = PlantationsSeedCompat.PlantingSeed(entry.Prefab, entry.Seed);
            GameObject seed = seedName == null ? null : GroundworkSeedItems.Resolve(seedName, db, scene) ?? db.GetItemPrefab(seedName);
            ItemDrop seedDrop = seed ? seed.GetComponent<ItemDrop>() : null;
            if (!pickable || !seedDrop || !plant.GetComponent<ZNetView>()) continue;
            Piece piece = plant.GetComponent<Piece>();
            if (!piece)
            {
                piece = plant.AddComponent<Piece>();
                Converted.Add(plant);
            }
            if (Converted.Contains(plant))
            {
                piece.m_name = pickable.m_itemPrefab ? pickable.m_itemPrefab.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name ?? plant.name : plant.name;
                piece.m_icon = CultivationPieceIcons.Get(plant.name) ?? seedDrop.m_itemData.GetIcon();
                piece.m_resources = new[] { new Piece.Requirement { m_resItem = seedDrop, m_amount = 1, m_recover = false } };
            }
            if (!table.m_pieces.Contains(plant)) table.m_pieces.Add(plant);
            Managed.Add(plant.name);
        }
    }

    private static PieceTable CultivatorPieces(ObjectDB db)
    {
        GameObject tool = db ? db.GetItemPrefab("Cultivator") : null;
        return tool ? tool.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces : null;
    }

    internal static bool IsManagedPiece(Piece piece) =>
        piece && Managed.Contains(Utils.GetPrefabName(piece.gameObject));

    internal static bool IsPlantedPickable(Pickable pickable)
    {
        if (!pickable) return false;
        ZNetView view = GameAccess.PickableView(pickable);
        return view && view.IsValid() && view.GetZDO().GetBool(PlantedKey);
    }

    /// <summary>A planted pickable outlives its zone like any built piece.</summary>
    internal static void EnsurePersistedPlantedPiece(Pickable pickable)
    {
        if (!IsPlantedPickable(pickable)) return;
        ZDO zdo = GameAccess.PickableView(pickable).GetZDO();
        if (!zdo.Persistent) zdo.Persistent = true;
    }

    /// <summary>The regrowth check reads the local picked time; a planted one takes it from its ZDO.</summary>
    internal static void RestorePickedTimeCache(Pickable pickable)
    {
        if (!IsPlantedPickable(pickable)) return;
        long stored = GameAccess.PickableView(pickable).GetZDO().GetLong(ZDOVars.s_pickedTime, 0L);
        if (stored > 0L) PickedTime(pickable) = stored;
    }

    internal static bool IsUsingCultivator(Player player) =>
        player && GameAccess.RightItem(player)?.m_shared?.m_name == "$item_cultivator";

    /// <summary>With the cultivator in hand only managed forage may be removed.</summary>
    internal static bool RestrictsCultivatorRemoval(Player player) => IsUsingCultivator(player);

    internal static bool CanRemoveNaturalPickable(Player player, Piece piece) =>
        IsUsingCultivator(player) && piece && NaturalRemoval.Contains(Utils.GetPrefabName(piece.gameObject)) &&
        PrivateArea.CheckAccess(piece.transform.position, 0f, true, false);

    internal static void RefreshNaturalRemovalConfig()
    {
        NaturalRemoval.Clear();
        foreach (Entry entry in entries)
            if (entry.RemoveWild) NaturalRemoval.Add(entry.Prefab);
    }

    internal static bool HasNaturalRemovalTargets => NaturalRemoval.Count > 0;

    internal static bool RequiresSoilForRegrowth(Pickable pickable) =>
        IsPlantedPickable(pickable) && RequiresSoilForSpecies(Utils.GetPrefabName(pickable.gameObject));

    internal static bool RequiresSoilForSpecies(string prefab) =>
        prefab != null && ByPrefab.TryGetValue(prefab.GetStableHashCode(), out Entry entry) && entry.RequiresSoil;

    /// <summary>The seed a planted forage was paid with, if it is still one its entry plants with.</summary>
    internal static GameObject ResolveRefundSeed(int prefabHash, int seedHash, ObjectDB db, ZNetScene scene)
    {
        if (!ByPrefab.TryGetValue(prefabHash, out Entry entry)) return null;
        string[] seeds = { PlantationsSeedCompat.PlantingSeed(entry.Prefab, entry.Seed), entry.Seed, PlantationsSeedCompat.RegisteredSeed(entry.Prefab) };
        if (!seeds.Any(seed => seed != null && seed.GetStableHashCode() == seedHash)) return null;
        GameObject item = db.GetItemPrefab(seedHash) ?? scene.GetPrefab(seedHash);
        return item && item.GetComponent<ItemDrop>() ? item : null;
    }

    private static void WarnOnce(string key, string message)
    {
        if (Reported.Add(key)) GroundworkPlugin.ModLogger.LogWarning(message);
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    private static class DatabaseAwake
    {
        private static void Postfix(ObjectDB __instance) => OnContentLoaded(__instance, ZNetScene.instance);
    }

    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB), new[] { typeof(ObjectDB) })]
    private static class DatabaseCopied
    {
        private static void Postfix(ObjectDB __instance) => OnContentLoaded(__instance, ZNetScene.instance);
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    private static class SceneAwake
    {
        private static void Postfix(ZNetScene __instance) => OnContentLoaded(ObjectDB.instance, __instance);
    }

    /// <summary>
    /// A forage placed by the local player: marked planted and persistent, started on its first
    /// regrowth, and tracked for the seed refund.
    /// </summary>
    [HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator), new[] { typeof(long) })]
    private static class Planted
    {
        private static bool Prepare() => !PlantEverythingCompatSystem.IsActive;

        private static void Postfix(Piece __instance, long uid)
        {
            Player player = Player.m_localPlayer;
            if (!IsManagedPiece(__instance) || !player || player.GetPlayerID() != uid) return;
            ZNetView view = __instance.GetComponent<ZNetView>();
            Pickable pickable = __instance.GetComponent<Pickable>();
            if (!view || !view.IsValid() || !pickable) return;
            ZDO zdo = view.GetZDO();
            zdo.Set(PlantedKey, true);
            zdo.Persistent = true;
            pickable.SetPicked(true);
            ForageSeedRefund.TrackPlacement(player, __instance, zdo, __instance.m_resources);
        }
    }
}
