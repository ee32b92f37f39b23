/*
 * Replaces the flat soil disc that Cuisine's marker draws with a mesh fitted to the terrain
 * heightmap cells under it, using Harmony patches found and checked by reflection. Install patches
 * the marker's disc builder, overlay rebuild and overlay destroy, plus heightmap regeneration and
 * destruction. Each marker gets a View that holds its overlay mesh, renderer and original
 * material. Terrain changes queue affected markers, and Flush refits a few of them per call, keeps
 * renderer sort order by placement time, and turns the tessellated surface on or off. Clear undoes
 * all of this. Every fit clears and refills the same static buffers, so one fit must finish before
 * the next begins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Groundwork;

// Keeps Cuisine's soil texture on the actual terrain under a marker.
internal static class CuisineSoilOverlay
{
    /// <summary>
    /// One View per marker component that currently shows a fitted overlay.
    /// </summary>
    private static readonly Dictionary<Component, View> Views = [];
    /// <summary>
    /// Scheduled mirrors the unconsumed part of Pending, so a marker is queued at most once until
    /// Flush takes it.
    /// </summary>
    private static readonly HashSet<Component> Scheduled = [];
    /// <summary>
    /// FIFO queue read from nextPending onward; consumed entries are removed in batches by Flush
    /// instead of one at a time.
    /// </summary>
    private static readonly List<Component> Pending = [];
    private static int nextPending;
    private static readonly List<View> Ordered = [];
    /// <summary>
    /// Outward unit normals of the 48 edges of a regular polygon whose corners sit on the unit
    /// circle; edge i faces angle (i + 0.5) * 2π / 48.
    /// </summary>
    private static readonly Vector2[] Normals = [.. Enumerable.Range(0, Sides)
        .Select(i => { var a = (i + .5f) * Mathf.PI * 2f / Sides; return new Vector2(Mathf.Cos(a), Mathf.Sin(a)); })];
    /// <summary>
    /// Distance from the polygon's center to each edge for circumradius 1, about 0.998, so a circle
    /// of radius r is clipped to a 48-gon inscribed in it.
    /// </summary>
    private static readonly float Apothem = Mathf.Cos(Mathf.PI / Sides);
    /// <summary>
    /// Scratch buffers shared by all fits and cleared at the start of each one.
    /// </summary>
    private static readonly List<Heightmap> Maps = [];
    private static readonly List<Vector3> Vertices = [];
    private static readonly List<Vector3> PolyA = [];
    private static readonly List<Vector3> PolyB = [];
    private static readonly Dictionary<Vector3, int> Indices = [];
    private static readonly List<int> Triangles = [];
    private static readonly List<Vector2> UV = [];
    private static readonly List<Color32> Colors = [];
    private static PropertyInfo radiusProperty;
    private static PropertyInfo timeProperty;
    /// <summary>
    /// Also the "installed" flag: hooks do nothing while it is null, and Clear nulls it.
    /// </summary>
    private static MethodInfo nativeRebuild;
    private static bool orderDirty;
    private static bool lastTessellation;
    private static float nextWarning;

    private const int Sides = 48;

    internal static void Install(Harmony harmony, Assembly assembly)
    {
        try
        {
            var markerType = assembly.GetType("ValheimCuisine.SoilMarker", true);
            var disc = AccessTools.DeclaredMethod(markerType, "BuildDiscMesh", [typeof(Vector3), typeof(float)]);
            var create = AccessTools.DeclaredMethod(markerType, "RebuildOverlay", Type.EmptyTypes);
            var destroy = AccessTools.DeclaredMethod(markerType, "DestroyOverlay", Type.EmptyTypes);
            var overlay = AccessTools.DeclaredField(markerType, "_overlay");
            radiusProperty = AccessTools.DeclaredProperty(markerType, "Radius");
            timeProperty = AccessTools.DeclaredProperty(markerType, "PlacedTicks");
            // All of these checks run before any patch, so a mismatch in Cuisine's marker leaves
            // the game unpatched and only logs a warning.
            if (disc == null || disc.ReturnType != typeof(Mesh) || !disc.IsStatic ||
                create == null || destroy == null || overlay?.FieldType != typeof(GameObject) ||
                radiusProperty?.PropertyType != typeof(float) || timeProperty?.PropertyType != typeof(long) ||
                !PatchProcessor.GetOriginalInstructions(create).Any(i => i.Calls(disc)) ||
                !PatchProcessor.GetOriginalInstructions(create).Any(i => i.Calls(destroy)))
                throw new MissingMethodException("Cuisine marker overlay creation");
            // nativeRebuild is assigned only after every patch succeeds; if one throws, the hooks
            // already applied stay inert.
            harmony.Patch(destroy, prefix: Hook(nameof(Forget)));
            harmony.Patch(create, postfix: Hook(nameof(Track)));
            harmony.Patch(AccessTools.DeclaredMethod(typeof(Heightmap), "Regenerate"), postfix: Hook(nameof(TerrainChanged)));
            harmony.Patch(AccessTools.DeclaredMethod(typeof(Heightmap), "OnDestroy"), prefix: Hook(nameof(TerrainChanged)));
            harmony.Patch(disc, prefix: Hook(nameof(CreateDisc)));
            nativeRebuild = create;
            // The material refresh hooks are optional, and a missing type or method is skipped
            // without a warning.
            var textures = assembly.GetType("ValheimCuisine.SoilTextures");
            if (textures != null)
                foreach (var name in new[] { "OnReliefStrengthChanged", "OnEmissionStrengthChanged" })
                {
                    var method = AccessTools.DeclaredMethod(textures, name, Type.EmptyTypes);
                    if (method != null)
                        harmony.Patch(method, postfix: Hook(nameof(RefreshMaterials)));
                }
        }
        catch (Exception e)
        {
            GroundworkPlugin.ModLogger.LogWarning("Cuisine soil visuals unavailable: " + e.GetBaseException().Message);
        }
    }

    private static HarmonyMethod Hook(string name) =>
        new(typeof(CuisineSoilOverlay), name);

    // Fit the disc to the terrain before Cuisine builds it. If that fails, build the stock one.
    private static bool CreateDisc(Vector3 __0, float __1, ref Mesh __result)
    {
        if (nativeRebuild == null || !Supported(__1))
            return true;
        Mesh mesh = null;
        try
        {
            mesh = new() { name = "VC_SoilDisc" };
            if (Fit(mesh, __0, __1))
            {
                __result = mesh;
                return false;
            }
        }
        catch (Exception e)
        {
            Warn(e);
        }
        if (mesh)
            UnityEngine.Object.Destroy(mesh);
        return true;
    }

    /// <summary>
    /// Inclusive range, so a radius of exactly 1 or exactly MaxBrushRadius is handled.
    /// </summary>
    private static bool Supported(float radius) =>
        radius is >= 1f and <= ValheimCuisineCompat.MaxBrushRadius;

    /// <summary>
    /// Postfix on RebuildOverlay, so the overlay already holds whatever mesh CreateDisc returned.
    /// It is tracked only when it has a MeshFilter with a mesh and a MeshRenderer.
    /// </summary>
    private static void Track(Component __instance, GameObject ____overlay)
    {
        if (nativeRebuild == null || !____overlay ||
            !____overlay.TryGetComponent(out MeshFilter filter) || !filter.sharedMesh ||
            !____overlay.TryGetComponent(out MeshRenderer renderer))
            return;
        var radius = (float)radiusProperty.GetValue(__instance);
        if (!Supported(radius))
            return;
        // The View keeps the mesh and material present right now, and Restore returns to exactly
        // these.
        var view = new View(__instance, filter, renderer, radius, (long)timeProperty.GetValue(__instance));
        Views[__instance] = view;
        view.UpdateSurface(CuisineTessellatedSoil.Enabled);
        orderDirty = true;
    }

    /// <summary>
    /// Prefix on DestroyOverlay, so the original mesh and material are put back while the overlay
    /// still exists.
    /// </summary>
    private static void Forget(Component __instance)
    {
        if (!Views.TryGetValue(__instance, out var view)) return;
        view.Restore();
        Views.Remove(__instance);
        orderDirty = true;
    }

    private static void RefreshMaterials()
    {
        foreach (var view in Views.Values)
            if (view.Marker)
                view.Tessellation?.RefreshProperties(
                    view.Renderer, view.Material, view.Marker.transform.position, view.Radius);
    }

    /// <summary>
    /// Cached terrain data is dropped on every heightmap change, even with no markers. Only markers
    /// whose radius touches this heightmap are queued, and Scheduled.Add rejects markers already
    /// waiting.
    /// </summary>
    private static void TerrainChanged(Heightmap __instance)
    {
        CuisineTessellatedSoil.InvalidateTerrainData();
        if (Views.Count == 0 || __instance.IsDistantLod) return;
        foreach (var view in Views.Values)
            if (view.Marker && __instance.IsPointInside(view.Marker.transform.position, view.Radius) &&
                Scheduled.Add(view.Marker))
                Pending.Add(view.Marker);
    }

    internal static void Flush()
    {
        var tessellation = Views.Count > 0 && CuisineTessellatedSoil.Enabled;
        // Acts only on a change of state: disabling restores every flat overlay, and enabling
        // queues the views that have no tessellation yet.
        if (lastTessellation != tessellation)
        {
            lastTessellation = tessellation;
            foreach (var view in Views.Values)
            {
                if (!tessellation)
                    view.Restore();
                else if (view.Tessellation == null && Scheduled.Add(view.Marker))
                    Pending.Add(view.Marker);
            }
        }
        if (orderDirty)
        {
            orderDirty = false;
            Ordered.AddRange(Views.Values);
            // Earlier placements sort first, and ties go to the higher instance id. A later marker
            // therefore gets a larger sortingOrder and draws over older soil; the value is capped
            // at short.MaxValue.
            Ordered.Sort((a, b) => a.Placed == b.Placed
                ? b.Marker.GetInstanceID().CompareTo(a.Marker.GetInstanceID())
                : a.Placed.CompareTo(b.Placed));
            for (int i = 0; i < Ordered.Count; i++)
                if (Ordered[i].Renderer)
                    Ordered[i].Renderer.sortingOrder = Math.Min(i, short.MaxValue);
            Ordered.Clear();
        }
        // At most six refits per call spread a burst of terrain changes over several calls.
        for (int i = 0; i < 6 && nextPending < Pending.Count; i++)
        {
            var marker = Pending[nextPending++];
            Scheduled.Remove(marker);
            // Skips markers destroyed or forgotten since they were queued, and views whose mesh is
            // gone.
            if (!marker || !Views.TryGetValue(marker, out var view) || !view.Mesh) continue;
            try
            {
                // Refits in place into the same Mesh object the overlay already shows, so no
                // reassignment is needed; the bool result is not used here.
                Fit(view.Mesh, marker.transform.position, view.Radius);
                view.UpdateSurface(tessellation);
            }
            catch (Exception e)
            {
                Warn(e);
            }
        }
        // Compacts once half of the list is consumed; with 10 entries and nextPending 6, 12 >= 10
        // drops the first 6. This keeps the cost of removal amortized.
        if (nextPending is not 0 && nextPending * 2 >= Pending.Count)
        {
            Pending.RemoveRange(0, nextPending);
            nextPending = 0;
        }
    }

    internal static void Clear()
    {
        var rebuild = nativeRebuild;
        // Nulled first so that CreateDisc and Track do nothing during the rebuilds below, and each
        // live marker gets Cuisine's stock, untracked disc.
        nativeRebuild = null;
        // Keys are copied before Views is cleared so the markers can be rebuilt afterwards.
        var live = Views.Keys.ToArray();
        foreach (var view in Views.Values)
            view.Restore();
        Views.Clear(); Maps.Clear(); Pending.Clear(); nextPending = 0; Scheduled.Clear();
        Ordered.Clear(); orderDirty = false; lastTessellation = false; CuisineTessellatedSoil.Shutdown();
        if (rebuild != null)
            foreach (var marker in live)
                if (marker) try { rebuild.Invoke(marker, null); } catch (Exception e) { Warn(e); }
        timeProperty = null;
        radiusProperty = null;
    }

    private static void Warn(Exception e)
    {
        // Logs at most one warning per 30 seconds of real time, however many fits fail.
        if (Time.realtimeSinceStartup < nextWarning) return;
        nextWarning = Time.realtimeSinceStartup + 30f;
        GroundworkPlugin.ModLogger.LogWarning(
            "Could not fit Cuisine soil texture: " + e.GetBaseException().Message);
    }

    // Build the mesh from the cultivated terrain cells within the radius.
    internal static bool Fit(Mesh mesh, Vector3 center, float radius) =>
        FitRegion(mesh, center, radius);

    /// <summary>
    /// Without a grid, the mesh covers cultivated sub-quads of every heightmap near the circle and
    /// is clipped to it. With a grid, it covers only the grid's tile and quad range, driven by its
    /// corner masks. Vertices are stored relative to center.
    /// </summary>
    internal static bool FitRegion(
        Mesh mesh, Vector3 center, float radius, CuisineCellRenderer.Region? grid = null)
    {
        if (grid == null && !Supported(radius))
            return false;
        Maps.Clear();
        if (grid is { } g)
            Maps.Add(g.Tile);
        else
            Heightmap.FindHeightmap(center, radius, Maps);
        Vertices.Clear(); Indices.Clear(); Triangles.Clear(); UV.Clear(); Colors.Clear();
        bool any = false;
        foreach (var map in Maps)
        {
            if (!map || map.IsDistantLod || !map.GetPaintMask()) continue;
            float step = map.m_scale;
            // The negated comparison also rejects a NaN scale. Bailing out here leaves the mesh
            // untouched, because mesh.Clear runs only after the loop.
            if (!(step > 0f) || (grid == null && radius / step > 64f)) return false;
            any = true;
            // Local position of the heightmap's minimum corner; with width 64 and scale 1 that is
            // its position minus center minus (32, 0, 32).
            var origin = map.transform.position - center -
                new Vector3(map.m_width * step * 0.5f, 0f, map.m_width * step * 0.5f);

            // Quads under the round coverage.
            int minX = Math.Max(0, Mathf.FloorToInt((-radius - origin.x) / step));
            int minZ = Math.Max(0, Mathf.FloorToInt((-radius - origin.z) / step));
            int maxX = Math.Min(map.m_width, Mathf.CeilToInt((radius - origin.x) / step));
            int maxZ = Math.Min(map.m_width, Mathf.CeilToInt((radius - origin.z) / step));
            if (grid is { } cells)
            {
                var range = cells.Quads;
                minX = range.xMin; maxX = range.xMax; minZ = range.yMin; maxZ = range.yMax;
            }
            for (int z = minZ; z < maxZ; z++)
                for (int x = minX; x < maxX; x++)
                {
                    float sw = map.GetHeight(x, z), se = map.GetHeight(x + 1, z);
                    float nw = map.GetHeight(x, z + 1), ne = map.GetHeight(x + 1, z + 1);
                    int bed = 0;
                    // Height on one of the quad's two triangles, split along the SE–NW diagonal,
                    // for local u and v in 0..1. It is raised 0.025 so the overlay sits just above
                    // the terrain.
                    Vector3 At(float u, float v)
                    {
                        float h = u + v <= 1f ? sw + u * (se - sw) + v * (nw - sw)
                            : ne + (1f - u) * (nw - ne) + (1f - v) * (se - ne);
                        return new(origin.x + (x + u) * step, origin.y + h + .025f, origin.z + (z + v) * step);
                    }
                    // Without a grid all four sub-quads are candidates (mask 15); with a grid, the
                    // mask and bed bits come from the region.
                    int mask = grid == null ? 15 : grid.Value.CornerMasks(x, z, out bed);
                    if (mask == 0) continue;
                    // Each quad is split into 2×2 sub-quads of half size; corner = col + 2 * row
                    // gives 0 SW, 1 SE, 2 NW and 3 NE.
                    for (int row = 0; row < 2; row++)
                        for (int col = 0; col < 2; col++)
                        {
                            float u0 = col * .5f, v0 = row * .5f;
                            if (grid is { } ) {
                                int corner = col + 2 * row;
                                // Reuses a vertex at an exact shared position so neighboring cells
                                // join without seams.
                                int GridVertex(float s, float t) {
                                    var p = At(s, t);
                                    return Indices.TryGetValue(p, out var old) ? old
                                        : AddVertex(p, center, BedAlpha(bed, corner, s, t, p + center));
                                }
                                if ((mask & 1 << corner) != 0) {
                                    // A fully bedded quad needs one cell per sub-quad. Otherwise
                                    // each sub-quad is split 4×4 (cell size 0.125) so the alpha
                                    // fade from BedAlpha has vertices to follow.
                                    int n = bed == 15 ? 1 : 4;
                                    float h = .5f / n;
                                    for (int v = 0; v < n; v++)
                                        for (int u = 0; u < n; u++) {
                                            float u1 = u0 + u * h, v1 = v0 + v * h;
                                            int a = GridVertex(u1, v1), b = GridVertex(u1 + h, v1);
                                            int c = GridVertex(u1, v1 + h), d = GridVertex(u1 + h, v1 + h);
                                            Triangles.Add(a); Triangles.Add(c); Triangles.Add(b);
                                            Triangles.Add(b); Triangles.Add(c); Triangles.Add(d);
                                        }
                                }
                                continue;
                            }
                            // Cultivation is sampled at the middle of the sub-quad, a quarter of a
                            // quad in from its corner.
                            if (!map.IsCultivated(center + origin +
                                new Vector3((x + u0 + .25f) * step, 0f, (z + v0 + .25f) * step))) continue;
                            var p00 = At(u0, v0); var p10 = At(u0 + .5f, v0);
                            var p01 = At(u0, v0 + .5f); var p11 = At(u0 + .5f, v0 + .5f);
                            // Mathf.Clamp(0, min, max) clamps zero into the sub-quad's extent on
                            // each axis, giving the point of the sub-quad nearest the center. If
                            // that point is outside the radius, the whole sub-quad is.
                            var nx = Mathf.Clamp(0f, p00.x, p11.x);
                            var nz = Mathf.Clamp(0f, p00.z, p11.z);
                            if (nx * nx + nz * nz >= radius * radius) continue;
                            AddTriangle(p00, p01, p10, center, radius);
                            AddTriangle(p10, p01, p11, center, radius);
                        }
                }
        }
        // No usable heightmap means failure. Usable maps with no covered cells still count as
        // success and give an empty mesh.
        if (!any) return false;
        mesh.Clear();
        // 16-bit indices only address 65536 vertices, so larger meshes switch to 32-bit.
        if (Vertices.Count > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        mesh.SetVertices(Vertices); mesh.SetUVs(0, UV); mesh.SetColors(Colors);
        mesh.SetTriangles(Triangles, 0);
        if (Triangles.Count != 0)
        {
            mesh.RecalculateNormals();
            mesh.RecalculateTangents();
        }
        mesh.RecalculateBounds();
        return true;
    }

    // If the triangle sticks out of the round boundary, keep only the part inside it.
    private static void AddTriangle(Vector3 a, Vector3 b, Vector3 c, Vector3 center, float radius)
    {
        float edge = radius * Apothem, max = edge * edge;
        if (a.x * a.x + a.z * a.z <= max && b.x * b.x + b.z * b.z <= max && c.x * c.x + c.z * c.z <= max)
        {
            Triangles.Add(Vertex(a, center, radius));
            Triangles.Add(Vertex(b, center, radius));
            Triangles.Add(Vertex(c, center, radius));
            return;
        }
        var poly = PolyA;
        var output = PolyB;
        poly.Clear();
        poly.Add(a); poly.Add(b); poly.Add(c);
        foreach (var normal in Normals)
        {
            output.Clear();
            var previous = poly[poly.Count - 1];
            float previousSide = edge - (normal.x * previous.x + normal.y * previous.z);
            foreach (var point in poly)
            {
                float side = edge - (normal.x * point.x + normal.y * point.z);
                if (previousSide < 0f != side < 0f)
                    output.Add(Vector3.LerpUnclamped(previous, point, previousSide / (previousSide - side)));
                if (side >= 0f) output.Add(point);
                previous = point; previousSide = side;
            }
            // Fewer than three points means the triangle lies fully outside this edge, so nothing
            // is added.
            if (output.Count < 3) return;
            (output, poly) = (poly, output);
        }
        // Fan-triangulates the convex clipped polygon from its first point. Triangles are skipped
        // when deduplication maps two of their corners to the same vertex.
        int first = Vertex(poly[0], center, radius), previousIndex = Vertex(poly[1], center, radius);
        for (int i = 2; i < poly.Count; i++)
        {
            int current = Vertex(poly[i], center, radius);
            if (first != previousIndex && previousIndex != current && current != first)
            {
                Triangles.Add(first);
                Triangles.Add(previousIndex);
                Triangles.Add(current);
            }
            previousIndex = current;
        }
    }

    // Dedup at exact edges; border vertices fade out.
    private static int Vertex(Vector3 p, Vector3 center, float radius)
    {
        if (Indices.TryGetValue(p, out int old)) return old;
        // Opacity fades over the outer tenth of the radius. With radius 5 and distance 4.75, blend
        // is 0.5, SmoothStep gives 0.5, and alpha becomes 128.
        float blend = Mathf.InverseLerp(radius * .9f, radius, Mathf.Sqrt(p.x * p.x + p.z * p.z));
        return AddVertex(p, center, 1f - Mathf.SmoothStep(0f, 1f, blend));
    }

    /// <summary>
    /// bed holds one bit per bedded corner; corner ^ 1 is the horizontal neighbor and corner ^ 2
    /// the vertical one. r measures how far the point sits inside the bedded area, and below 0.24
    /// it fades with a jittered edge.
    /// </summary>
    private static float BedAlpha(int bed, int corner, float u, float v, Vector3 world)
    {
        if (bed == 15) return 1f;
        float a = Mathf.Abs(u - .5f), b = Mathf.Abs(v - .5f);
        bool neighbor = (bed & (1 << (corner ^ 1))) != 0, vertical = (bed & (1 << (corner ^ 2))) != 0;
        float r;
        if (!neighbor && !vertical)
            r = .32f - new Vector2(Mathf.Max(.32f - a, 0f), Mathf.Max(.32f - b, 0f)).magnitude;
        else if (!neighbor) r = a;
        else if (!vertical) r = b;
        else r = new Vector2(a, b).magnitude;
        if (r >= .24f) return 1f;
        // noise stays within 0..1, shifting the fade band between 0.01–0.16 and 0.07–0.24 so bed
        // edges look uneven.
        float noise = .5f + .25f * (Mathf.Sin(8.3f * world.x + 2.1f * world.z) +
            Mathf.Sin(4.2f * world.x - 10.7f * world.z));
        return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.01f + .06f * noise, .16f + .08f * noise, r));
    }

    /// <summary>
    /// Callers check Indices first, because Dictionary.Add throws on a duplicate position.
    /// </summary>
    private static int AddVertex(Vector3 p, Vector3 center, float opacity)
    {
        int i = Vertices.Count;
        Indices.Add(p, i); Vertices.Add(p);
        // UVs come from world xz divided by 3, so the texture repeats every 3 units and lines up
        // across markers.
        UV.Add(new((center.x + p.x) / 3f, (center.z + p.z) / 3f));
        byte alpha = (byte)Mathf.RoundToInt(255f * opacity);
        Colors.Add(new(255, 255, 255, alpha));
        return i;
    }

    /// <summary>
    /// Holds a marker's overlay parts as they were when tracked, plus the optional tessellated
    /// surface built over them.
    /// </summary>
    private sealed class View(Component marker, MeshFilter filter, MeshRenderer renderer,
        float radius, long placed)
    {
        internal readonly Component Marker = marker;
        internal readonly Mesh Mesh = filter.sharedMesh;
        internal readonly MeshFilter Filter = filter;
        internal readonly MeshRenderer Renderer = renderer;
        internal readonly Material Material = renderer.sharedMaterial;
        internal readonly float Radius = radius;
        internal readonly long Placed = placed;
        internal CuisineTessellatedSoil Tessellation;

        /// <summary>
        /// Uses tessellation only when it is enabled and the material is one it recognizes. Any
        /// refusal or exception falls back to the flat fitted mesh.
        /// </summary>
        internal void UpdateSurface(bool enabled)
        {
            if (enabled && CuisineTessellatedSoil.Knows(Material))
            {
                Tessellation ??= new();
                try
                {
                    if (Tessellation.Apply(Filter, Renderer, Material,
                        Marker.transform.position, Radius)) return;
                }
                catch (Exception e)
                {
                    Warn(e);
                }
            }
            Restore();
        }

        internal void Restore()
        {
            // Putting the original mesh and material back and clearing the field lets Flush queue
            // this view again when tessellation is re-enabled.
            Tessellation?.Restore(Filter, Renderer, Mesh, Material);
            Tessellation = null;
        }
    }
}
