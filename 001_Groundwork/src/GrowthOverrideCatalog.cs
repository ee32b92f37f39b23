/*
 * Data shapes for growth override YAML and reference snapshots. GrowthOverrideDocument holds
 * Pickables, Plants and Cultivation lists, and PickableGrowthEntry and PlantGrowthEntry hold a
 * prefab name with farming settings or a biome list. The override classes use nullable values so
 * an absent setting differs from zero or false. ReferenceOwnerGroup gathers entries under a
 * cleaned owner name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using YamlDotNet.Serialization;

namespace Groundwork;

internal sealed class GrowthReferenceSnapshot
{
    public List<PickableGrowthOverride> Pickables { get; set; } = [];
    public List<PlantGrowthOverride> Plants { get; set; } = [];
}

internal sealed class ReferenceOwnerGroup<T>
{
    internal ReferenceOwnerGroup(string ownerName, List<T> entries)
    {
        // Control characters are stripped and the rest trimmed, so "\tMyMod\n" becomes "MyMod"; a
        // null or blank result becomes "Unknown / Untracked".
        var filtered = new string((ownerName ?? "").Where(character => !char.IsControl(character)).ToArray());
        OwnerName = string.IsNullOrWhiteSpace(filtered) ? "Unknown / Untracked" : filtered.Trim();
        Entries = entries;
    }

    internal string OwnerName { get; }
    internal List<T> Entries { get; }
}

internal sealed class GrowthOverrideDocument
{
    /// <summary>
    /// Order fixes the key order when these members are written out as YAML.
    /// </summary>
    [YamlMember(Order = 1)] public List<PickableGrowthEntry> Pickables { get; set; } = [];
    [YamlMember(Order = 2)] public List<PlantGrowthEntry> Plants { get; set; } = [];
    [YamlMember(Order = 3)] public List<CultivationSystem.Entry> Cultivation { get; set; } = [];
}

internal sealed class PickableGrowthEntry
{
    [YamlMember(Order = 1)] public string Prefab { get; set; }
    [YamlMember(Order = 2)] public PickableFarmingOverride Farming { get; set; }
}

internal sealed class PlantGrowthEntry
{
    [YamlMember(Order = 1)] public string Prefab { get; set; }
    [YamlMember(Order = 2)] public PlantBiomeList Biomes { get; set; }
}

internal sealed class PickableGrowthOverride
{
    public string Prefab { get; set; } = "";
    public float? RespawnMinutes { get; set; }
    public PickableFarmingOverride Farming { get; set; }
}

internal sealed class PickableFarmingOverride
{
    public bool? ForagingTarget { get; set; }
    public bool? BonusYield { get; set; }
    public float? MaxChanceAtLevel100 { get; set; }
    public int? BonusAmount { get; set; }
}

internal sealed class PlantGrowthOverride
{
    public string Prefab { get; set; } = "";
    public float? GrowSecondsMin { get; set; }
    public float? GrowSecondsMax { get; set; }
    public PlantBiomeList Biomes { get; set; }
    /// <summary>
    /// Internal, so the default YamlDotNet settings skip it when serializing or deserializing this
    /// object.
    /// </summary>
    internal string ReferenceBiomeNote { get; set; }
}

internal sealed class PlantBiomeList
{
    /// <summary>
    /// These internal members are likewise skipped by default YamlDotNet serialization; only Names
    /// is read from or written to the file.
    /// </summary>
    internal HashSet<string> WarnedUnresolvedBiomes { get; set; }
    internal bool ReferencePlacementBiomeMaskDiffers { get; set; }

    public List<string> Names { get; set; } = [];
}
