/*
 * Deserializes the cultivation YAML with YamlDotNet, using camelCase keys and rejecting duplicate
 * keys. Pickable farming overrides and plant biome masks are built into local dictionaries, and
 * cultivation entries are checked and given their seed-drop rules. Only after the whole file has
 * parsed are the static tables swapped and the entries passed to CultivationSystem. Lookups
 * afterwards go by exact, case-sensitive prefab name. AllowsBiome combines a plant's biome rule
 * with Cuisine's soil check at the position.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Groundwork;

/// <summary>
/// Reads the cultivation/growth YAML (GrowthOverrideDocument): per-pickable farming flags, per-plant
/// biome lists, and the cultivation entries handed to CultivationSystem. A broken file keeps what
/// was loaded before.
/// </summary>
internal static class GrowthOverrideSystem
{
    /// <summary>
    /// The header lines are YAML comments, which the parser ignores. They exist only for whoever
    /// edits the written default.
    /// </summary>
    internal const string DefaultYaml =
        "# Forage the cultivator plants, each for one seed or spore, and the chance that harvesting\n" +
        "# it drops that seed: \"wild, planted\", each 0 to 1, raised by farming level.\n" +
        "# pickables: farming flags per pickable (foragingTarget, bonusYield, maxChanceAtLevel100, bonusAmount).\n" +
        "# plants: biomes a plant may grow in ({ names: [Meadows, BlackForest] }).\n" +
        "pickables: []\n" +
        "plants: []\n" +
        "cultivation:\n" +
        "  - { prefab: Pickable_Raspberry, seed: GW_SeedRaspberry, seedDropChance: \"0.1, 0.05\" }\n" +
        "  - { prefab: Pickable_Blueberry, seed: GW_SeedBlueberry, seedDropChance: \"0.1, 0.05\" }\n" +
        "  - { prefab: Pickable_Cloudberry, seed: GW_SeedCloudberry, seedDropChance: \"0.1, 0.05\" }\n" +
        "  - { prefab: Pickable_Lingonberry, seed: GW_SeedLingonberry, seedDropChance: \"0.1, 0.05\" }\n" +
        "  - { prefab: Pickable_Dandelion, seed: GW_SeedDandelion, seedDropChance: \"0.1, 0.05\" }\n" +
        "  - { prefab: Pickable_Mushroom, seed: GW_SporeMushroom, seedDropChance: \"0.1, 0.05\" }\n" +
        "  - { prefab: Pickable_Mushroom_yellow, seed: GW_SporeYellowMushroom, seedDropChance: \"0.1, 0.05\" }\n" +
        "  - { prefab: Pickable_Mushroom_blue, seed: GW_SporeBlueMushroom, seedDropChance: \"0.1, 0.05\" }\n" +
        "  - { prefab: Pickable_Thistle, seed: GW_SeedThistle, seedDropChance: \"0.1, 0.05\" }\n" +
        "  - { prefab: Pickable_SmokePuff, seed: GW_SporeSmokePuff, seedDropChance: \"0.1, 0.05\" }\n" +
        "  - { prefab: Pickable_Fiddlehead, seed: GW_SporeFiddlehead, seedDropChance: \"0.1, 0.05\" }\n";

    /// <summary>
    /// HasBiomeOverride separates a real rule from the default struct that a failed lookup leaves
    /// behind.
    /// </summary>
    internal readonly struct PlantRule
    {
        internal readonly bool HasBiomeOverride;
        internal readonly Heightmap.Biome BiomeMask;
        internal PlantRule(bool hasBiomeOverride, Heightmap.Biome biomeMask)
        {
            HasBiomeOverride = hasBiomeOverride;
            BiomeMask = biomeMask;
        }
    }

    private static readonly IDeserializer Parser = new DeserializerBuilder()
        .WithNamingConvention(CamelCaseNamingConvention.Instance)
        .WithDuplicateKeyChecking()
        .Build();

    private static readonly Dictionary<string, PickableFarmingOverride> Pickables = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, PlantRule> Plants = new(StringComparer.Ordinal);
    /// <summary>
    /// This becomes true after the first successful load and stays true. Later failed loads keep
    /// the earlier tables.
    /// </summary>
    private static bool loaded;

    /// <summary>Cultivation comes from the YAML unless PlantEverything or Path of Valheiman's wild sowing owns it.</summary>
    internal static bool UsesCultivationYaml =>
        loaded && !PlantEverythingCompatSystem.IsActive && PathOfValheimanCompatSystem.CultivationEnabled;

    internal static bool Load(string yaml, string fileName)
    {
        try
        {
            // Empty YAML deserializes to null. It is replaced with an empty document, so all three
            // lists are read as empty.
            GrowthOverrideDocument document = Parser.Deserialize<GrowthOverrideDocument>(yaml) ?? new GrowthOverrideDocument();
            var pickables = new Dictionary<string, PickableFarmingOverride>(StringComparer.Ordinal);
            foreach (PickableGrowthEntry entry in document.Pickables ?? [])
            {
                if (string.IsNullOrWhiteSpace(entry?.Prefab)) throw new InvalidDataException("A pickable entry has no prefab.");
                // An entry with no farming block is accepted but adds nothing. A repeated prefab
                // overwrites the earlier entry.
                if (entry.Farming != null) pickables[entry.Prefab] = entry.Farming;
            }
            var plants = new Dictionary<string, PlantRule>(StringComparer.Ordinal);
            foreach (PlantGrowthEntry entry in document.Plants ?? [])
            {
                if (string.IsNullOrWhiteSpace(entry?.Prefab)) throw new InvalidDataException("A plant entry has no prefab.");
                // A plant with no biomes gets no rule. "{ names: [] }" gives mask None, which no
                // biome matches, so AllowsBiome then depends only on Cuisine's soil.
                if (entry.Biomes == null) continue;
                Heightmap.Biome mask = Heightmap.Biome.None;
                // Names parse ignoring case and are OR-ed together, so [Meadows, BlackForest] sets
                // both biome bits.
                foreach (string name in entry.Biomes.Names ?? [])
                    mask |= Enum.TryParse(name, true, out Heightmap.Biome biome) ? biome
                        : throw new InvalidDataException($"Plant '{entry.Prefab}': unknown biome '{name}'.");
                plants[entry.Prefab] = new PlantRule(true, mask);
            }
            var cultivation = new List<CultivationSystem.Entry>();
            foreach (CultivationSystem.Entry entry in document.Cultivation ?? [])
            {
                if (string.IsNullOrWhiteSpace(entry?.Prefab) || string.IsNullOrWhiteSpace(entry.Seed))
                    throw new InvalidDataException("A cultivation entry needs a prefab and a seed.");
                // A missing chance becomes "0, 0". If SeedRule.Parse throws, the whole file fails.
                entry.SeedDrop = CultivationSeedSystem.SeedRule.Parse(entry.Prefab, entry.Seed, entry.SeedDropChance ?? "0, 0");
                cultivation.Add(entry);
            }
            // The tables change only here, after everything has parsed, so an exception above
            // leaves the previous tables and cultivation entries in place.
            Pickables.Clear();
            foreach (var pair in pickables) Pickables[pair.Key] = pair.Value;
            Plants.Clear();
            foreach (var pair in plants) Plants[pair.Key] = pair.Value;
            CultivationSystem.SetEntries(cultivation);
            loaded = true;
            return true;
        }
        catch (Exception error)
        {
            GroundworkPlugin.ModLogger.LogWarning("Invalid " + fileName + ". " + error.GetBaseException().Message);
            return false;
        }
    }

    internal static bool TryGetPickableFarming(string prefab, out PickableFarmingOverride farming) =>
        Pickables.TryGetValue(prefab, out farming);

    internal static bool TryGetPlantRule(Plant plant, out PlantRule rule)
    {
        rule = default;
        // The Unity null check makes a destroyed or missing plant return false. The lookup key is
        // the plant object's prefab name.
        return plant && Plants.TryGetValue(Utils.GetPrefabName(plant.gameObject), out rule);
    }

    /// <summary>
    /// Only the biome found at the position matters. The result is true when that biome's bit is in
    /// the mask.
    /// </summary>
    internal static bool IsBiomeAllowed(Heightmap.Biome mask, Heightmap map, Vector3 position) =>
        (Heightmap.FindBiome(position) & mask) != 0;

    /// <summary>
    /// A plant with biomes here may stand only in them, unless Cuisine's soil at the spot frees it from
    /// its biome (for a plant whose biome Cuisine's growth rules hand to the soil).
    /// </summary>
    internal static bool AllowsBiome(Plant plant, Vector3 position)
    {
        // The plant is allowed if it has no rule, its rule lists no biomes, or the position's
        // biome is in its mask.
        if (!TryGetPlantRule(plant, out PlantRule rule) || !rule.HasBiomeOverride ||
            IsBiomeAllowed(rule.BiomeMask, Heightmap.FindHeightmap(position), position)) return true;
        string prefab = Utils.GetPrefabName(plant.gameObject);
        // Outside its biomes, a plant is allowed only if Cuisine hands its biome to the soil and
        // the soil at this position ignores the biome.
        return ValheimCuisineCompat.HasSoilControlledBiomes(prefab) && ValheimCuisineCompat.IgnoresBiome(position, prefab);
    }
}
