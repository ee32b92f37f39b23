/*
 * Holds one Rule per ruled Piece, keyed by the Piece object. Load parses the file rules, and
 * ApplyToPlayerBuildPieces binds them to the pieces of the held tool. Bind computes the range
 * limits and cost rows, and Publish writes the area-scaled requirements to the piece or to its
 * TerrainAlternativeCost. Update moves the radius with the range keys. Around a stroke,
 * PrepareTerrainOp scales the op's radii and RestoreTerrainOp undoes that. The CheckDynamic and
 * ApplyDynamic methods adjust the game's build checks. Cuisine rules come in through
 * SetCuisineRule and survive file reloads. lastStroke passes the latest stroke's centre and radius
 * to TakeCuisineFootprint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Groundwork;

/// <summary>
/// Adjustable brushes for terrain-tool pieces (hoe, cultivator): each ruled piece has a radius the
/// player widens or narrows while placing. Its requirement, build stamina and tool durability scale
/// with the brushed area, and its TerrainOp takes the radius only for the stroke, restored after.
/// Rules come from the terrain-tools YAML and from Cuisine's soils; a cost with alternatives charges
/// the row the player can afford (TerrainAlternativeCost).
/// </summary>
internal static class TerrainToolRangeSystem
{
    internal const string DefaultYaml =
        "# Terrain tool pieces: brush range (enabled, min, max, default in metres) and cost.\n" +
        "# cost maps items to amounts; \"or: true\" in a cost makes its rows alternatives.\n" +
        "# Requirement, stamina and durability scale with the brushed area, times the factors.\n" +
        "Hoe:\n" +
        "  mud_road: { range: { enabled: true, min: 1, max: 8 } }\n" +
        "  path: { range: { enabled: true, min: 1, max: 8 } }\n" +
        "  raise: { range: { enabled: true, min: 1, max: 8 } }\n" +
        "Cultivator:\n" +
        "  cultivate: { range: { enabled: true, min: 1, max: 8 } }\n";

    /// <summary>
    /// Each key press moves the radius 0.5 m, so going from min 1 to max 8 takes 14 presses.
    /// </summary>
    internal const float Step = 0.5f;

    /// <summary>The stroke settings a TerrainOp had before PrepareTerrainOp changed its radii.</summary>
    internal sealed class TerrainOpSettingsState
    {
        /// <summary>
        /// This keeps a reference to the op's own Settings object, so Restore writes the saved
        /// radii back into that op.
        /// </summary>
        internal readonly TerrainOp.Settings Settings;
        internal readonly float Level, Raise, Smooth, Paint;
        internal TerrainOpSettingsState(TerrainOp.Settings settings)
        {
            Settings = settings;
            Level = settings.m_levelRadius;
            Raise = settings.m_raiseRadius;
            Smooth = settings.m_smoothRadius;
            Paint = settings.m_paintRadius;
        }
        internal void Restore()
        {
            Settings.m_levelRadius = Level;
            Settings.m_raiseRadius = Raise;
            Settings.m_smoothRadius = Smooth;
            Settings.m_paintRadius = Paint;
        }
    }

    private sealed class Rule
    {
        internal NormalizedTerrainToolConfig Config;
        internal Piece Piece;
        /// <summary>
        /// Native is the unscaled requirement list. Publish always scales from it, so repeated
        /// radius changes never compound, and Unbind puts it back on the piece.
        /// </summary>
        internal Piece.Requirement[] Native;
        internal float NativeRadius;
        internal float Min, Max, Radius;
        internal bool Ranged;
        internal bool Cuisine;
        internal TerrainAlternativeCost Alternatives;
        /// <summary>
        /// Published is the radius last written to the costs. NaN never compares as approximately
        /// equal, so the rule counts as unpublished until Publish runs.
        /// </summary>
        internal float Published = float.NaN;
        /// <summary>
        /// Scale is the area ratio. For example, native radius 2 and radius 4 give 16 / 4 = 4. A
        /// rule without a range always scales by 1.
        /// </summary>
        internal float Scale => Ranged && NativeRadius > 0f ? Radius * Radius / (NativeRadius * NativeRadius) : 1f;
    }

    private static IReadOnlyList<NormalizedTerrainToolConfig> fileRules = Array.Empty<NormalizedTerrainToolConfig>();
    private static readonly Dictionary<Piece, Rule> Rules = new();
    /// <summary>
    /// Holds the latest ranged stroke. TakeCuisineFootprint consumes it once.
    /// </summary>
    private static (string Prefab, Vector3 Position, float Radius)? lastStroke;

    internal static bool Load(string yaml, string fileName)
    {
        if (!GroundworkConfigLoader.TryParseTerrainToolsYaml(yaml, out IReadOnlyList<NormalizedTerrainToolConfig> parsed, fileName))
            return false;
        fileRules = parsed;
        // File rules are bound again on the next place mode; Cuisine's own stay.
        foreach (Rule rule in Rules.Values.Where(rule => !rule.Cuisine).ToArray()) Unbind(rule, true);
        return true;
    }

    /// <summary>Binds the file rules to the pieces of the tool the player holds.</summary>
    internal static void ApplyToPlayerBuildPieces(Player player)
    {
        ItemDrop.ItemData tool = player ? GameAccess.RightItem(player) : null;
        PieceTable table = tool?.m_shared.m_buildPieces;
        // The Unity null check on the table also covers a null tool, since table is then null.
        if (!table || !tool.m_dropPrefab) return;
        string toolName = Utils.GetPrefabName(tool.m_dropPrefab);
        foreach (NormalizedTerrainToolConfig config in fileRules)
        {
            if (!string.Equals(config.ToolPrefabName, toolName, StringComparison.OrdinalIgnoreCase)) continue;
            Piece piece = FindPiece(table, config.PiecePrefabName);
            // The piece is skipped when Cuisine owns it or when it is already bound to this exact
            // config object, so calling this again rebinds nothing.
            if (!piece || Rules.TryGetValue(piece, out Rule existing) && (existing.Cuisine || existing.Config == config)) continue;
            TerrainOp op = piece.GetComponent<TerrainOp>();
            // Native is taken from the existing rule so the unscaled cost survives a rebind,
            // rather than the scaled rows currently on m_resources.
            Piece.Requirement[] native = existing?.Native ?? piece.m_resources;
            if (existing != null) Unbind(existing, true);
            Bind(config, piece, op ? NativeRadius(op.m_settings) : 0f, native, op ? op.m_settings : null, false);
        }
    }

    /// <summary>
    /// Returns the first positive radius in the order paint, level, raise, smooth. For example,
    /// paint 0 and level 2 give 2. If none is positive, it returns the smooth radius.
    /// </summary>
    private static float NativeRadius(TerrainOp.Settings settings) =>
        settings.m_paintRadius > 0f ? settings.m_paintRadius
        : settings.m_levelRadius > 0f ? settings.m_levelRadius
        : settings.m_raiseRadius > 0f ? settings.m_raiseRadius
        : settings.m_smoothRadius;

    private static void Bind(NormalizedTerrainToolConfig config, Piece piece, float radius, Piece.Requirement[] native,
        TerrainOp.Settings settings, bool cuisine)
    {
        var rule = new Rule { Config = config, Piece = piece, Native = native, NativeRadius = radius, Cuisine = cuisine };
        // A range needs stroke settings, a positive native radius and "enabled: true". Otherwise
        // the radius stays native and Scale stays 1.
        rule.Ranged = settings != null && radius > 0f && config.RangeEnabled;
        if (rule.Ranged)
        {
            // For a file rule, min 0 means the native radius and a missing max means
            // ValheimCuisineCompat.MaxBrushRadius. Cuisine rules use their values exactly as
            // given.
            rule.Min = cuisine ? config.MinRange : config.MinRange > 0f ? config.MinRange : radius;
            rule.Max = cuisine ? config.MaxRange : config.HasMaxRange ? config.MaxRange : ValheimCuisineCompat.MaxBrushRadius;
            // Max is raised to Min if needed. For example, native 2 with no min, max or default
            // gives Min 2, Max 8 (if 8 is the Cuisine maximum) and Radius 2.
            rule.Max = Mathf.Max(rule.Min, rule.Max);
            // The default is clamped into the range, so default 10 with max 8 starts at 8.
            rule.Radius = Mathf.Clamp(config.DefaultRange > 0f ? config.DefaultRange : radius, rule.Min, rule.Max);
        }
        else rule.Radius = radius;
        if (config.HasCostOverride && !cuisine)
        {
            Piece.Requirement[] rows = BuildRequirements(ObjectDB.instance, config);
            // Every configured item must resolve, or the piece keeps its own cost.
            if (rows.Length == config.Cost.Length) rule.Native = rows;
        }
        // Alternatives are created only when there is at least one row to choose from.
        if (config.UseAlternativeCost && rule.Native.Length > 0) rule.Alternatives = new TerrainAlternativeCost(piece);
        Rules[piece] = rule;
        Publish(rule);
    }

    private static void Unbind(Rule rule, bool restore)
    {
        Rules.Remove(rule.Piece);
        // Restoring is skipped when the piece has been destroyed, or when SetCuisineRule is about
        // to bind its own native rows.
        if (restore && rule.Piece) rule.Piece.m_resources = rule.Native;
    }

    /// <summary>Writes the requirement for the current radius: area ratio times the material factor, at least one of each.</summary>
    private static void Publish(Rule rule)
    {
        rule.Published = rule.Radius;
        float factor = rule.Scale * rule.Config.MaterialCostFactor;
        Piece.Requirement[] scaled = rule.Native.Select(native =>
        {
            Piece.Requirement copy = native.Clone();
            // Rows with amount 0 stay 0. The 0.0001 stops float noise from rounding up. For
            // example, 3 × 0.1 gives ceil(0.2999) = 1, and 3 × 4 gives 12.
            if (native.m_amount > 0) copy.m_amount = Math.Max(1, Mathf.CeilToInt(native.m_amount * factor - 0.0001f));
            return copy;
        }).ToArray();
        // With alternatives, the scaled prices go to TerrainAlternativeCost and the piece's
        // m_resources is left untouched.
        if (rule.Alternatives != null) rule.Alternatives.SetPrices(scaled);
        else rule.Piece.m_resources = scaled;
    }

    private static Rule RuleFor(Piece piece) =>
        piece && Rules.TryGetValue(piece, out Rule rule) ? rule : null;

    private static Rule SelectedRule(Player player) =>
        player && player.InPlaceMode() ? RuleFor(player.GetSelectedPiece()) : null;

    /// <summary>The local player's range keys widen or narrow the selected piece's brush by one step.</summary>
    internal static void Update(Player player)
    {
        Rule rule = SelectedRule(player);
        if (rule == null || !rule.Ranged) return;
        float radius = rule.Radius;
        // Both keys in one frame apply increase then decrease, which usually cancels out unless
        // the increase hit Max.
        if (GroundworkPlugin.Settings.Tools.IncreaseRange.Value.IsDown()) radius = Mathf.Min(rule.Max, radius + Step);
        if (GroundworkPlugin.Settings.Tools.DecreaseRange.Value.IsDown()) radius = Mathf.Max(rule.Min, radius - Step);
        // At a limit the radius does not change, so there is no republish and no message.
        if (Mathf.Approximately(radius, rule.Radius)) return;
        rule.Radius = radius;
        Publish(rule);
        player.Message(MessageHud.MessageType.TopLeft,
            GroundworkLocalization.Format("groundwork_brush_radius", "Brush radius {0} m", radius.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)));
    }

    internal static float CurrentRadius(Piece piece) => RuleFor(piece)?.Radius ?? 0f;

    internal static TerrainOpSettingsState PrepareTerrainOp(TerrainOp op)
    {
        if (!op || op.m_settings == null) return null;
        string prefab = Utils.GetPrefabName(op.gameObject);
        // The op's prefab name is matched to a ranged rule by its piece's name, with a linear scan
        // over all rules.
        Rule rule = Rules.Values.FirstOrDefault(r => r.Ranged && r.Piece && r.Piece.name == prefab);
        if (rule == null) return null;
        // The stroke is recorded even at native radius, so a Cuisine footprint sees every ranged
        // stroke.
        lastStroke = (prefab, op.transform.position, rule.Radius);
        // Returning null here means nothing was changed and there is nothing to restore.
        if (Mathf.Approximately(rule.Radius, rule.NativeRadius)) return null;
        var state = new TerrainOpSettingsState(op.m_settings);
        // All four radii scale by the same ratio, keeping their proportions. For example, native 2
        // and radius 3 multiply each by 1.5.
        float ratio = rule.Radius / rule.NativeRadius;
        op.m_settings.m_levelRadius *= ratio;
        op.m_settings.m_raiseRadius *= ratio;
        op.m_settings.m_smoothRadius *= ratio;
        op.m_settings.m_paintRadius *= ratio;
        return state;
    }

    /// <summary>
    /// A null state restores nothing. This must run after the stroke, on the same op whose settings
    /// were scaled.
    /// </summary>
    internal static void RestoreTerrainOp(TerrainOp op, TerrainOpSettingsState state) => state?.Restore();

    /// <summary>For CanBuild, the bag must hold the amounts for the current radius.</summary>
    internal static void CheckDynamicRequirements(Player player, Piece piece, Player.RequirementMode mode, ref bool result)
    {
        Rule rule = RuleFor(piece);
        if (rule == null) return;
        // The costs are republished if the radius changed since they were last written.
        if (!Mathf.Approximately(rule.Published, rule.Radius)) Publish(rule);
        // Only the CanBuild mode is checked, and only while the result is still true. Alternatives
        // and free placement skip it.
        if (!result || mode != Player.RequirementMode.CanBuild || rule.Alternatives != null || TerrainAlternativeCost.Free(player, piece)) return;
        // Each row is compared with the inventory count of the item's shared name, so one short
        // row refuses the build.
        foreach (Piece.Requirement requirement in piece.m_resources)
            if (requirement.m_resItem && requirement.m_amount > 0 &&
                player.GetInventory().CountItems(requirement.m_resItem.m_itemData.m_shared.m_name) < requirement.m_amount)
            {
                result = false;
                return;
            }
    }

    internal static void CheckDynamicStamina(Character character, ref bool result)
    {
        // When a ruled piece is selected, the player must have at least GetBuildStamina stamina,
        // or the build is refused.
        if (!result || character is not Player player || SelectedRule(player) == null) return;
        result = player.GetStamina() >= player.GetBuildStamina();
    }

    internal static void ApplyDynamicBuildStamina(Player player, ref float result)
    {
        Rule rule = SelectedRule(player);
        // For example, Scale 4 with factor 0.5 doubles the stamina cost.
        if (rule != null) result *= rule.Scale * rule.Config.StaminaCostFactor;
    }

    internal static void ApplyDynamicPlaceDurability(Player player, ItemDrop.ItemData tool, ref float result)
    {
        Rule rule = SelectedRule(player);
        // The tool's wear scales the same way, so a brush of twice the native radius wears it four
        // times as fast at factor 1.
        if (rule != null) result *= rule.Scale * rule.Config.DurabilityFactor;
    }

    internal static TerrainAlternativeCost AlternativesFor(Piece piece) => RuleFor(piece)?.Alternatives;

    internal static Piece.Requirement[] BuildRequirements(ObjectDB db, NormalizedTerrainToolConfig config)
    {
        var rows = new List<Piece.Requirement>();
        // With no ObjectDB the result is empty. Bind then keeps the native cost unless the
        // configured cost was also empty.
        if (!db) return rows.ToArray();
        foreach ((string item, int amount) in config.Cost)
        {
            ItemDrop drop = db.GetItemPrefab(item)?.GetComponent<ItemDrop>();
            // Items that do not resolve are skipped, and every resolved row is marked recoverable.
            if (drop) rows.Add(new Piece.Requirement { m_resItem = drop, m_amount = amount, m_recover = true });
        }
        return rows.ToArray();
    }

    internal static Piece FindPiece(PieceTable table, string prefab)
    {
        if (!table) return null;
        // Names are compared ignoring case, and null table entries are skipped.
        GameObject found = table.m_pieces.FirstOrDefault(p => p && string.Equals(p.name, prefab, StringComparison.OrdinalIgnoreCase));
        return found ? found.GetComponent<Piece>() : null;
    }

    /// <summary>Drops Cuisine's rules; with restore, their pieces get their native cost back.</summary>
    internal static void ClearCuisineRules(bool restore)
    {
        foreach (Rule rule in Rules.Values.Where(rule => rule.Cuisine).ToArray()) Unbind(rule, restore);
    }

    internal static void SetCuisineRule(NormalizedTerrainToolConfig config, Piece piece, float radius, Piece.Requirement[] native,
        TerrainOp.Settings settings)
    {
        if (!piece) return;
        // The old rule is dropped without restoring, because the caller passes the native rows to
        // keep.
        if (Rules.TryGetValue(piece, out Rule existing)) Unbind(existing, false);
        Bind(config, piece, radius, native, settings, true);
    }

    /// <summary>A Cuisine marker for the stroke just made takes that stroke's centre and radius.</summary>
    internal static void TakeCuisineFootprint(string prefab, ref Vector3 position, ref float radius)
    {
        // Only a stroke of the same prefab is taken, and it is cleared so it is taken at most
        // once.
        if (lastStroke is not { } stroke || !string.Equals(stroke.Prefab, prefab, StringComparison.OrdinalIgnoreCase)) return;
        position = stroke.Position;
        radius = stroke.Radius;
        lastStroke = null;
    }
}

/// <summary>The HUD's piece info shows the alternative cost cards of the selected terrain piece.</summary>
[HarmonyLib.HarmonyPatch(typeof(Hud), nameof(Hud.UpdatePieceInfo), new[] { typeof(Player), typeof(Piece) })]
internal static class TerrainCostHudPieceInfoPatch
{
    // As a postfix, this runs after the game has filled in its own piece info.
    private static void Postfix(Hud __instance, Piece piece) => TerrainCostHud.Show(__instance, piece);
}
