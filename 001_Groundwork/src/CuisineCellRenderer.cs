/*
 * Keeps one child mesh per visible Cuisine soil kind on each heightmap tile and redraws them from
 * the tile's cell grid. Refresh finds, for each kind, the rectangle of quads its cells touch,
 * drops layers for kinds that vanished or lack a material, and has each Layer draw either a
 * tessellated surface or a flat mesh fitted to the Region. Postfixes on outside overlay settings
 * only set a dirty flag, which TakeGlobalRefresh reports and clears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace Groundwork;

/// <summary>Draws one overlay layer per Cuisine soil kind on each heightmap.</summary>
internal static class CuisineCellRenderer
{
    /// <summary>
    /// One kind's view of a tile's cell grid plus the quad rectangle to draw; the grid has m_width
    /// + 1 vertices per side.
    /// </summary>
    internal readonly struct Region(Heightmap tile, byte[] cells, byte kind, RectInt quads)
    {
        private readonly byte[] cells = cells;
        private readonly byte kind = kind;
        internal readonly Heightmap Tile = tile;
        internal readonly RectInt Quads = quads;
        /// <summary>Returns the corners holding this kind; bed receives the corners holding any visible soil.</summary>
        internal int CornerMasks(int x, int z, out int bed)
        {
            bed = 0;
            var value = 0;
            // Corner bits are column + 2 * row: corner kinds 3, 3, 0, 5 with kind 3 give 3 (bits 1
            // and 2) and bed 11, if each mask green is above 0.5.
            for (var row = 0; row < 2; row++) for (var column = 0; column < 2; column++)
            {
                var soil = cells[x + column + (z + row) * (Tile.m_width + 1)];
                // Empty, spent and higher values, and vertices whose paint-mask green is 0.5 or
                // less, count as no soil.
                if (soil == 0 || soil >= CuisineCells.Spent || Tile.GetPaintMask(x + column, z + row).g <= .5f) continue;
                var bit = 1 << (column + 2 * row);
                bed |= bit;
                if (soil == kind) value |= bit;
            }
            return value;
        }
    }
    private sealed class Layer
    {
        private readonly GameObject surface;
        private readonly Mesh flat;
        private readonly MeshFilter filter;
        private readonly MeshRenderer renderer;
        private CuisineTessellatedSoil? tess;
        /// <summary>
        /// Parented to the tile without keeping world position, on the tile's layer, casting no
        /// shadows, and hidden until Draw enables it.
        /// </summary>
        internal Layer(Heightmap tile, byte kind)
        {
            surface = new GameObject($"Groundwork Cuisine soil {kind}");
            surface.transform.SetParent(tile.transform, false);
            surface.layer = tile.gameObject.layer;
            flat = new() {name = surface.name}; filter = surface.AddComponent<MeshFilter>(); filter.sharedMesh = flat;
            renderer = surface.AddComponent<MeshRenderer>(); renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.enabled = false;
        }
        /// <summary>
        /// Prefers the tessellated path when enabled and the material is known; otherwise
        /// tessellation state is restored to the flat mesh, which shows only when FitRegion returns
        /// true.
        /// </summary>
        internal void Draw(Region region, Material source, bool useTess)
        {
            var tile = region.Tile;
            var origin = tile.transform.position;
            var width = tile.m_width * tile.m_scale;
            renderer.receiveShadows = source.HasProperty("_BumpMap");
            if (useTess && CuisineTessellatedSoil.Knows(source))
            {
                tess ??= new();
                if (tess.Apply(filter, renderer, source, origin, width, region))
                {
                    renderer.enabled = true;
                    return;
                }
            }
            tess?.Restore(filter, renderer, flat, source);
            tess = null;
            renderer.sharedMaterial = source;
            renderer.enabled = CuisineSoilOverlay.FitRegion(flat, origin, width, region);
        }
        /// <summary>
        /// Unity's null checks skip objects already destroyed.
        /// </summary>
        internal void Dispose()
        {
            if (renderer) renderer.enabled = false;
            tess?.Release();
            if (surface) UnityEngine.Object.Destroy(surface);
            if (flat) UnityEngine.Object.Destroy(flat);
        }
    }
    private static readonly Dictionary<Heightmap, Dictionary<byte, Layer>> Layers = [];
    /// <summary>
    /// dirty starts true so the first check forces a refresh.
    /// </summary>
    private static bool dirty = true, lastTessellation;
    private static void Invalidate() { dirty = true; }
    /// <summary>Returns whether all overlays need a refresh and resets that state.</summary>
    internal static bool TakeGlobalRefresh()
    {
        // Without graphics the flag is left untouched, so a pending refresh survives.
        if (!CuisineCells.HasGraphics) return false;
        var tessellation = CuisineTessellatedSoil.Enabled;
        var changed = dirty || tessellation != lastTessellation;
        lastTessellation = tessellation;
        dirty = false;
        return changed;
    }
    /// <summary>
    /// Resolves two types by name, throwing if absent, and postfixes each listed parameterless
    /// static void method with Invalidate; any other shape throws.
    /// </summary>
    internal static void ValidateAndPatch(Assembly assembly, Action<MethodInfo, MethodInfo, HarmonyPatchType> hook)
    {
        var marker = assembly.GetType("ValheimCuisine.SoilMarker", true)!;
        var textures = assembly.GetType("ValheimCuisine.SoilTextures", true)!;
        var callback = AccessTools.DeclaredMethod(typeof(CuisineCellRenderer), nameof(Invalidate));
        void On(Type type, string name)
        {
            var method = AccessTools.DeclaredMethod(type, name, []);
            if (method == null || !method.IsStatic || method.ReturnType != typeof(void)) throw new MissingMethodException(type.FullName, name);
            hook(method, callback, HarmonyPatchType.Postfix);
        }
        On(marker, "RebuildAllOverlays");
        foreach (var name in (string[])["OnTileSettingsChanged", "OnLitSettingsChanged", "OnReliefStrengthChanged", "OnEmissionStrengthChanged"])
            On(textures, name);
    }
    internal static void Refresh(Heightmap tile, byte[]? cells)
    {
        var width = tile.m_width;
        var size = width + 1;

        // Anything unusable, including a grid not of (m_width + 1) squared entries, removes all
        // layers of the tile.
        if (!CuisineCells.ShowOverlay || tile.IsDistantLod || !tile.GetPaintMask() || cells == null || cells.Length != size * size) { Clear(tile); return; }

        var bounds = new Dictionary<byte, RectInt>();
        for (var row = 0; row < size; row++)
            for (var column = 0; column < size; column++)
            {
                var kind = cells[row * size + column];
                if (kind == 0 || kind >= CuisineCells.Spent) continue;
                // A vertex touches up to four quads, so its rectangle grows one step each way,
                // clamped to 0..width: with width 64, column 0, row 10 gives x 0..1 and y 9..11.
                var xMin = Math.Max(0, column - 1);
                var yMin = Math.Max(0, row - 1);
                var xMax = Math.Min(width, column + 1);
                var yMax = Math.Min(width, row + 1);
                if (bounds.TryGetValue(kind, out var current))
                {
                    xMin = Math.Min(xMin, current.xMin);
                    yMin = Math.Min(yMin, current.yMin);
                    xMax = Math.Max(xMax, current.xMax);
                    yMax = Math.Max(yMax, current.yMax);
                }
                bounds[kind] = new(xMin, yMin, xMax - xMin, yMax - yMin);
            }
        if (!Layers.TryGetValue(tile, out var byKind)) Layers.Add(tile, byKind = []);
        // Keys are copied first because the dictionary changes inside the loop.
        foreach (var old in byKind.Keys.Where(id => !bounds.ContainsKey(id)).ToArray()) { byKind[old].Dispose(); byKind.Remove(old); }
        var useTess = CuisineTessellatedSoil.Enabled;
        foreach (var pair in bounds)
        {
            var source = CuisineCells.MaterialFor(pair.Key);
            if (!source)
            {
                // A kind with no material loses its layer instead of drawing.
                if (byKind.TryGetValue(pair.Key, out var missing)) { missing.Dispose(); byKind.Remove(pair.Key); }
                continue;
            }
            if (!byKind.TryGetValue(pair.Key, out var layer)) byKind.Add(pair.Key, layer = new(tile, pair.Key));
            layer.Draw(new(tile, cells, pair.Key, pair.Value), source, useTess);
        }
        if (byKind.Count == 0) Layers.Remove(tile);
    }
    internal static void Clear(Heightmap tile)
    {
        if (!Layers.TryGetValue(tile, out var byKind)) return;
        foreach (var layer in byKind.Values) layer.Dispose();
        Layers.Remove(tile);
    }
    /// <summary>
    /// Resets both flags so the next TakeGlobalRefresh reports a refresh once graphics exist.
    /// </summary>
    internal static void Clear()
    {
        foreach (var layers in Layers.Values)
            foreach (var layer in layers.Values) layer.Dispose();
        Layers.Clear();
        dirty = true;
        lastTessellation = false;
    }
}
