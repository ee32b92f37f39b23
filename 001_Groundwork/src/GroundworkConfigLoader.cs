/*
 * Turns the terrain-tools YAML text into flat NormalizedTerrainToolConfig records, one for each
 * tool and piece pair. The root node must map tool prefab names to mappings of piece names, and
 * each piece maps to its settings. ParsePiece walks those settings and hands the cost to
 * ParseCost. Scalar, Bool and Number convert leaf values using the invariant culture, and on any
 * unexpected shape they throw InvalidDataException with a tool/piece path.
 * TryParseTerrainToolsYaml catches every exception and returns false, so the caller gets either
 * all pieces or none.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using YamlDotNet.RepresentationModel;

namespace Groundwork;

/// <summary>
/// One tool piece's row of a terrain-tools YAML:
/// <code>
/// Cultivator:
///   cultivate:
///     cost: { Stone: 1, Wood: 2, or: true }   # "or: true" makes the rows alternatives
///     range: { enabled: true, min: 1, max: 8, default: 2 }
///     materialCostFactor: 1
///     staminaCostFactor: 1
///     durabilityFactor: 1
/// </code>
/// </summary>
internal sealed class NormalizedTerrainToolConfig
{
    internal string ToolPrefabName { get; set; } = "";
    internal string PiecePrefabName { get; set; } = "";
    internal bool RangeEnabled { get; set; }
    /// <summary>
    /// The Has flags record whether a key was written at all, because false or 0 alone cannot tell
    /// an absent key from one that was set.
    /// </summary>
    internal bool HasRangeEnabled { get; set; }
    internal bool HasMaxRange { get; set; }
    internal bool HasCostOverride { get; set; }
    internal bool UseAlternativeCost { get; set; }
    internal float MinRange { get; set; }
    internal float MaxRange { get; set; }
    internal float DefaultRange { get; set; }
    /// <summary>
    /// When HasCostOverride is false the cost stays empty and the piece keeps its own requirements.
    /// </summary>
    internal (string Item, int Amount)[] Cost { get; set; } = Array.Empty<(string, int)>();
    /// <summary>
    /// Each factor defaults to 1, so leaving it out leaves that scaling unchanged.
    /// </summary>
    internal float MaterialCostFactor { get; set; } = 1f;
    internal float StaminaCostFactor { get; set; } = 1f;
    internal float DurabilityFactor { get; set; } = 1f;
}

internal static class GroundworkConfigLoader
{
    /// <summary>
    /// Parses every tool and piece of the file. Any error is logged with the file name and fails the
    /// whole file, so a broken file never half-applies.
    /// </summary>
    internal static bool TryParseTerrainToolsYaml(string yaml, out IReadOnlyList<NormalizedTerrainToolConfig> configs, string fileName)
    {
        // The out value is set before parsing starts, so a failed parse hands back an empty list
        // rather than partial results.
        configs = Array.Empty<NormalizedTerrainToolConfig>();
        try
        {
            var result = new List<NormalizedTerrainToolConfig>();
            var stream = new YamlStream();
            stream.Load(new StringReader(yaml ?? ""));
            // An empty file, or one whose root is an empty scalar, is valid and yields no rules.
            // Only the first YAML document is read.
            if (stream.Documents.Count == 0 || stream.Documents[0].RootNode is YamlScalarNode { Value: null or "" })
            {
                configs = result;
                return true;
            }
            if (stream.Documents[0].RootNode is not YamlMappingNode tools)
                throw new InvalidDataException("Expected tools mapped to their pieces.");
            foreach (var tool in tools.Children)
            {
                string toolName = Scalar(tool.Key, "tool name");
                if (tool.Value is not YamlMappingNode pieces) throw new InvalidDataException($"{toolName}: expected pieces.");
                foreach (var piece in pieces.Children)
                    result.Add(ParsePiece(toolName, Scalar(piece.Key, "piece name"), piece.Value));
            }
            configs = result;
            return true;
        }
        catch (Exception error)
        {
            // GetBaseException reports the innermost error, so the log shows the underlying YAML
            // or value message.
            GroundworkPlugin.ModLogger.LogWarning("Invalid " + fileName + ". " + error.GetBaseException().Message);
            return false;
        }
    }

    private static NormalizedTerrainToolConfig ParsePiece(string tool, string piece, YamlNode node)
    {
        string where = tool + "/" + piece;
        var config = new NormalizedTerrainToolConfig { ToolPrefabName = tool, PiecePrefabName = piece };
        // A piece written with no value, such as "cultivate:", gets a config with range off, no
        // cost override and all factors at 1.
        if (node is YamlScalarNode { Value: null or "" }) return config;
        if (node is not YamlMappingNode settings) throw new InvalidDataException(where + ": expected settings.");
        foreach (var setting in settings.Children)
        {
            string key = Scalar(setting.Key, where + " key");
            switch (key)
            {
                case "cost":
                    ParseCost(config, where, setting.Value);
                    break;
                case "range":
                    if (setting.Value is not YamlMappingNode range) throw new InvalidDataException(where + ": range expects a mapping.");
                    foreach (var value in range.Children)
                    {
                        string name = Scalar(value.Key, where + " range key");
                        switch (name)
                        {
                            case "enabled": config.RangeEnabled = Bool(value.Value, where + " range.enabled"); config.HasRangeEnabled = true; break;
                            // Min and default have no Has flag. Bind reads 0 (the default) as
                            // unset for both and falls back to the piece's native radius.
                            case "min": config.MinRange = Number(value.Value, where + " range.min"); break;
                            case "max": config.MaxRange = Number(value.Value, where + " range.max"); config.HasMaxRange = true; break;
                            case "default": config.DefaultRange = Number(value.Value, where + " range.default"); break;
                            // An unknown key throws instead of being skipped, so a typo fails the
                            // whole file.
                            default: throw new InvalidDataException($"{where}: unknown range key '{name}'.");
                        }
                    }
                    break;
                case "materialCostFactor": config.MaterialCostFactor = Number(setting.Value, where + " " + key); break;
                case "staminaCostFactor": config.StaminaCostFactor = Number(setting.Value, where + " " + key); break;
                case "durabilityFactor": config.DurabilityFactor = Number(setting.Value, where + " " + key); break;
                default: throw new InvalidDataException($"{where}: unknown key '{key}'.");
            }
        }
        return config;
    }

    private static void ParseCost(NormalizedTerrainToolConfig config, string where, YamlNode node)
    {
        if (node is not YamlMappingNode cost) throw new InvalidDataException(where + ": cost expects items mapped to amounts.");
        var rows = new List<(string, int)>();
        foreach (var row in cost.Children)
        {
            string item = Scalar(row.Key, where + " cost item");
            // "or" is a reserved key that sets UseAlternativeCost rather than adding a row. The
            // match is case-sensitive, so "Or" is treated as an item.
            if (item == "or")
            {
                config.UseAlternativeCost = Bool(row.Value, where + " cost.or");
                continue;
            }
            // Duplicates are compared ignoring case, so "Stone: 1" followed by "stone: 2" fails
            // the file.
            if (rows.Any(existing => string.Equals(existing.Item1, item, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException($"{where}: duplicate cost item '{item}'.");
            // Amounts must be whole numbers above zero: "1.5", "0" and "-2" all throw.
            if (!int.TryParse(Scalar(row.Value, where + " cost amount"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int amount) || amount <= 0)
                throw new InvalidDataException($"{where}: cost of '{item}' must be a positive whole number.");
            rows.Add((item, amount));
        }
        // An empty "cost: {}" still counts as an override with zero rows. In Bind, 0 resolved rows
        // equals 0 configured rows, so the piece becomes free.
        config.Cost = rows.ToArray();
        config.HasCostOverride = true;
    }

    private static string Scalar(YamlNode node, string what) =>
        node is YamlScalarNode { Value: not null } scalar ? scalar.Value : throw new InvalidDataException("Expected a value for " + what + ".");

    /// <summary>
    /// bool.TryParse accepts true or false in any letter case, but not yes/no or 1/0.
    /// </summary>
    private static bool Bool(YamlNode node, string what) =>
        bool.TryParse(Scalar(node, what), out bool value) ? value : throw new InvalidDataException(what + " must be true or false.");

    /// <summary>
    /// NaN is rejected explicitly, because float.TryParse accepts "NaN" as a valid number.
    /// </summary>
    private static float Number(YamlNode node, string what) =>
        float.TryParse(Scalar(node, what), NumberStyles.Float, CultureInfo.InvariantCulture, out float value) && !float.IsNaN(value)
            ? value : throw new InvalidDataException(what + " must be a number.");
}
