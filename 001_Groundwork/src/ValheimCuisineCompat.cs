/*
 * Connects Groundwork to the Cuisine plugin found through the BepInEx chainloader. It binds
 * Cuisine's soil, planting and cost methods by reflection, but first checks through Harmony patch
 * info and IL inspection that the methods and patches it relies on have the expected shape.
 * Initialize binds in stages (cost refresh, planting predicates, soil radius, marker placement,
 * depletion); a failing stage logs a warning and leaves its delegates null, which
 * PlantingAvailable, CanProtectSoil and CanDepleteCuisine report. Depletion runs as
 * prefix/finalizer pairs around Player.PlacePiece and SoilMarker.Create that share the static
 * retill state. Soil costs go from a server YAML file through a ServerSync value into a transpiled
 * Cuisine refresh, whose postfix publishes range and cost rules to TerrainToolRangeSystem.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using ServerSync;
using UnityEngine;
using YamlDotNet.RepresentationModel;

namespace Groundwork;

internal static class ValheimCuisineCompat
{
    /// <summary>
    /// Delegate to Cuisine's IsVanillaCultivate, assigned only as the last step of a successful
    /// BindDepletion; non-null therefore means every depletion hook is in place, which
    /// CanDepleteCuisine and BeginRetill rely on.
    /// </summary>
    private static Func<string, bool> isOrdinaryCultivate;
    /// <summary>
    /// The list object read once from SoilMarker's static Active field; CaptureRetill walks it on
    /// each capture rather than copying it.
    /// </summary>
    private static IList activeSoilMarkers;
    /// <summary>
    /// Pending re-till for the PlacePiece call in progress, or null; each prefix saves the previous
    /// value into its __state and EndRetill puts it back, so nested calls restore the outer value.
    /// </summary>
    private static Retill retill;

    internal static bool CanDepleteCuisine => isOrdinaryCultivate != null;

    /// <summary>
    /// Before patching, checks that Cuisine's marker lifecycle has the expected types, members and
    /// internal calls, then installs five hooks. Any failure undoes the hooks installed so far and
    /// leaves depletion unbound, so Cuisine soil stays protected.
    /// </summary>
    private static void BindDepletion(Harmony harmony, Type soils)
    {
        // Records every (target, patch) pair that was applied, so the catch block unpatches
        // exactly those and nothing that belongs to other code.
        var installed = new List<(MethodInfo Target, MethodInfo Patch)>();
        try
        {
            // CaptureRetill scales its search by soilRadius, so depletion cannot run without it.
            if (soils == null || soilRadius == null)
                throw new MissingMemberException("soil marker radius");
            Assembly game = soils.Assembly;
            var markers = game.GetType("ValheimCuisine.SoilMarker", true);
            var soil = game.GetType("ValheimCuisine.SoilDefinition", true);
            var active = AccessTools.DeclaredField(markers, "Active")?.GetValue(null) as IList;
            var plain = AccessTools.DeclaredMethod(soils, "IsVanillaCultivate", new[] { typeof(string) });
            var check = AccessTools.DeclaredMethod(markers, "CheckStillCultivated", Type.EmptyTypes);
            var remove = AccessTools.DeclaredMethod(markers, "Remove", Type.EmptyTypes);
            var covered = AccessTools.DeclaredMethod(markers, "RemoveCovered", new[] { typeof(Vector3), typeof(float) });
            var create = AccessTools.DeclaredMethod(markers, "Create", new[] { soil, typeof(Vector3), typeof(float) });
            var markerAt = AccessTools.DeclaredMethod(markers, "FindAt", new[] { typeof(Vector3) });
            var cultivated = AccessTools.DeclaredMethod(typeof(Heightmap), "IsCultivated", new[] { typeof(Vector3) });
            var destroy = AccessTools.DeclaredMethod(typeof(ZNetScene), "Destroy", new[] { typeof(GameObject) });
            var placePiece = AccessTools.DeclaredMethod(typeof(Player), nameof(Player.PlacePiece), new[] { typeof(Piece), typeof(Vector3), typeof(Quaternion), typeof(bool), typeof(bool) });
            var placePatches = Harmony.GetPatchInfo(placePiece);
            // The IL checks confirm the call chain the hooks depend on: CheckStillCultivated tests
            // cultivation and destroys, Remove destroys, RemoveCovered calls Remove, Create calls
            // RemoveCovered, FindAt tests cultivation, and a Cuisine postfix on PlacePiece calls
            // IsVanillaCultivate, RemoveCovered and Create. _notCultivatedChecks must be an int
            // because PreserveSpentCenter binds it by ref.
            if (
                active == null || plain == null || !plain.IsStatic || plain.ReturnType != typeof(bool)
                || AccessTools.DeclaredField(markers, "_notCultivatedChecks")?.FieldType != typeof(int)
                || check == null || remove == null || covered == null || create == null || markerAt == null
                || !Calls(check, game, cultivated) || !Calls(check, game, destroy)
                || !Calls(remove, game, destroy) || !Calls(covered, game, remove)
                || !Calls(create, game, covered) || !Calls(markerAt, game, cultivated)
                || placePatches is null || !placePatches.Postfixes.Any(
                    p => Calls(p.PatchMethod, game, plain) && Calls(p.PatchMethod, game, covered) && Calls(p.PatchMethod, game, create)
                )
            )
                throw new MissingMethodException("Cuisine soil depletion lifecycle");
            // Built before any hook is installed, so a delegate failure here leaves nothing
            // patched.
            Func<string, bool> isPlain = (Func<string, bool>)plain.CreateDelegate(typeof(Func<string, bool>));

            // Installs the named method of this class as a prefix, or as a finalizer when asked,
            // and records it for rollback.
            void Hook(MethodInfo target, string name, bool finalizer = false)
            {
                var method = AccessTools.DeclaredMethod(typeof(ValheimCuisineCompat), name);
                var patch = new HarmonyMethod(method);
                harmony.Patch(target,
                    prefix: finalizer ? null : patch,
                    finalizer: finalizer ? patch : null);
                installed.Add((target, method));
            }
            Hook(check, nameof(PreserveSpentCenter));
            Hook(remove, nameof(PreserveRetilledMarker));
            // Create gets a prefix that hides the pending re-till and a finalizer that restores
            // it. Inside Create, the RemoveCovered → Remove chain therefore sees no Keep set, and
            // new soil replaces markers as usual.
            Hook(create, nameof(BeginSoilReplacement));
            Hook(create, nameof(EndRetill), true);
            // The PlacePiece finalizer runs even when placement throws, so retill never leaks into
            // a later placement.
            Hook(placePiece, nameof(BeginRetill));
            Hook(placePiece, nameof(EndRetill), true);
            // Published last, and isOrdinaryCultivate after activeSoilMarkers, so BeginRetill sees
            // nothing until every hook is installed.
            activeSoilMarkers = active;
            isOrdinaryCultivate = isPlain;
        }
        catch (Exception exception)
        {
            foreach (var (target, patch) in installed)
                harmony.Unpatch(target, patch);
            ClearDepletion();
            GroundworkPlugin.ModLogger.LogWarning("Keeping Cuisine soil protected: " + exception.GetBaseException().Message);
        }
    }

    /// <summary>
    /// The channels are 0.6 × 255 = 153, 127 and 1 out of 255, so stored as bytes they read 153,
    /// 127, 1, the values IsSpent tests.
    /// </summary>
    internal static Color SpentCuisineColor(float alpha)
        => new(0.6f, 127f / 255f, 1f / 255f, alpha);

    /// <summary>
    /// False when no heightmap covers the point or that heightmap has no paint mask.
    /// </summary>
    private static bool SpentAt(Vector3 position)
    {
        Heightmap map = Heightmap.FindHeightmap(position);
        return map && map.GetPaintMask() && IsSpent(map.GetPaintMask(position));
    }

    /// <summary>
    /// Exact byte match on red, green and blue; alpha is ignored.
    /// </summary>
    private static bool IsSpent(Color32 mask)
        => mask.r == 153 && mask.g == 127 && mask.b == 1;

    // Keep spent terrain under its mask; stop its marker from becoming inactive.
    private static bool PreserveSpentCenter(Component __instance, ref int ____notCultivatedChecks)
    {
        // Only the ZDO owner of a valid marker sitting on spent ground is intercepted. Resetting
        // the counter to 0 and returning false skips Cuisine's own cultivated check and destroy
        // for this call. Every other marker runs the original.
        ZNetView view = __instance.GetComponent<ZNetView>();
        if (!view || !view.IsValid() || !view.IsOwner() || !SpentAt(__instance.transform.position))
            return true;
        ____notCultivatedChecks = 0;
        return false;
    }

    /// <summary>
    /// Prefix on PlacePiece. It saves the outer retill for EndRetill and starts a new one only when
    /// cell mode is off, depletion is bound, the piece is an ordinary cultivate, and at least one
    /// active marker exists.
    /// </summary>
    private static void BeginRetill(Piece piece, Vector3 pos, out Retill __state)
    {
        __state = retill;
        retill = null;
        if (CuisineCells.Active || isOrdinaryCultivate == null || !piece
            || !isOrdinaryCultivate(piece.gameObject.name) || activeSoilMarkers == null
            || activeSoilMarkers.Count == 0)
            return;
        retill = new(piece.gameObject.name, pos);
        // A piece without a TerrainOp produces no stroke, so capture happens at once using only
        // the placement point. A piece with one is left to a CaptureRetill call that passes the
        // stroke.
        if (!piece.GetComponent<TerrainOp>())
            CaptureRetill(null);
    }

    /// <summary>
    /// Adds to pending.Keep the ZDO id of each active marker that lies within half the soil radius
    /// of the placement point and whose soil this re-till touches. PreserveRetilledMarker later
    /// uses Keep to stop RemoveCovered from removing those markers.
    /// </summary>
    internal static void CaptureRetill(TerrainOp stroke)
    {
        Retill pending = retill;
        if (pending == null || activeSoilMarkers == null)
            return;
        TerrainOp.Settings cut = null;
        if (stroke)
        {
            cut = stroke.m_settings;
            // A stroke counts only when terrain ops are enabled, it comes from the same prefab,
            // and it clears and paints Cultivate with a finite radius above zero. `!(r > 0f)` also
            // rejects NaN. Returning early leaves Keep untouched.
            if (TerrainOp.m_forceDisableTerrainOps
                || Utils.GetPrefabName(stroke.gameObject) != pending.Prefab
                || !cut.m_paintCleared || cut.m_paintType != TerrainModifier.PaintType.Cultivate
                || !(cut.m_paintRadius > 0f) || float.IsInfinity(cut.m_paintRadius))
                return;
        }
        Vector3 sample = pending.Position;
        if (stroke)
        {
            sample = stroke.transform.position;
            // Mirrors the stroke's half offset by shifting the sample point 0.5 back on x and z.
            if (cut.m_halfOffset)
                sample -= new Vector3(0.5f, 0f, 0.5f);
        }
        // Compared squared. With soil radius 3, overlap is 1.5; a marker 1.2 away on x and 0.9 on
        // z gives 1.44 + 0.81 = 2.25 = 1.5², which is not greater, so the marker is considered.
        float overlap = soilRadius() * 0.5f;
        // Filled lazily once per capture and shared by every marker in the loop.
        List<Heightmap> maps = null;
        for (int i = 0; i < activeSoilMarkers.Count; i++)
        {
            if (activeSoilMarkers[i] is not Component marker || !marker)
                continue;
            Vector3 at = marker.transform.position;
            float dx = pending.Position.x - at.x;
            float dz = pending.Position.z - at.z;
            float distance = dx * dx + dz * dz;
            if (distance > overlap * overlap)
                continue;
            ZNetView view = marker.GetComponent<ZNetView>();
            if (!view || !view.IsValid())
                continue;
            ZDO zdo = view.GetZDO();
            // The marker's stored coverage radius, or 3 when its ZDO has no radius key.
            float coverage = zdo.GetFloat(RadiusKey, 3f);
            // Without a stroke, the marker is kept when its own centre is spent, or when the
            // placement point lies within its coverage and is itself spent.
            if (!stroke)
            {
                if (!SpentAt(at))
                {
                    if (distance > coverage * coverage || !SpentAt(pending.Position))
                        continue;
                }
            }
            else
            {
                if (maps == null)
                {
                    maps = new List<Heightmap>();
                    // Gathers the heightmaps that overlap the stroke's paint radius around its
                    // actual position.
                    Heightmap.FindHeightmap(stroke.transform.position, cut.m_paintRadius, maps);
                }
                if (!TouchesSpentSoil(stroke, sample, maps, at, coverage))
                    continue;
            }
            (pending.Keep ??= new()).Add(zdo.m_uid);
        }
    }

    // Match the base game's flattened terrain mask and exponential falloff.
    private static bool TouchesSpentSoil(TerrainOp stroke, Vector3 sample, List<Heightmap> maps, Vector3 marker, float radius)
    {
        // Returns true as soon as one spent mask vertex near the marker would receive non-zero
        // paint from this stroke, using the same falloff as a real stroke. Returns false if none
        // would.
        TerrainOp.Settings cut = stroke.m_settings;
        Vector3 extent = new(radius, 0f, radius);
        foreach (Heightmap map in maps)
        {
            if (!map || map.IsDistantLod || !map.GetPaintMask())
                continue;
            // The scan window is the overlap of the stroke's square (radius in vertex units,
            // rounded up) and the marker's ±radius square widened by one vertex, clamped to
            // 0..m_width. For example, paint radius 2.5 at scale 1 gives bounds 3.
            map.WorldToVertexMask(sample, out int x, out int z);
            map.WorldToVertexMask(marker - extent, out int left, out int bottom);
            map.WorldToVertexMask(marker + extent, out int right, out int top);
            float scaledRadius = cut.m_paintRadius / map.m_scale;
            int bounds = Mathf.CeilToInt(scaledRadius);
            left = Math.Max(Math.Max(0, x - bounds), left - 1);
            right = Math.Min(Math.Min(map.m_width, x + bounds), right + 1);
            bottom = Math.Max(Math.Max(0, z - bounds), bottom - 1);
            top = Math.Min(Math.Min(map.m_width, z + bounds), top + 1);
            for (int iz = bottom; iz <= top; iz++)
                for (int ix = left; ix <= right; ix++)
                {
                    if (!IsSpent(map.GetPaintMask(ix, iz)))
                        continue;
                    Vector3 cell = map.VertexMaskToWorld(ix, iz);
                    // Clamping the marker into the cell's square [cell, cell + scale] gives the
                    // cell's nearest point, so a cell only partly inside the marker's radius still
                    // counts.
                    float nx = marker.x - Mathf.Clamp(marker.x, cell.x, cell.x + map.m_scale);
                    float nz = marker.z - Mathf.Clamp(marker.z, cell.z, cell.z + map.m_scale);
                    // With a height check, vertices above the stroke's height (relative to the
                    // heightmap origin) are skipped.
                    if (nx * nx + nz * nz > radius * radius
                        || cut.m_paintHeightCheck && map.GetHeight(ix, iz) > sample.y - map.transform.position.y)
                        continue;
                    // Distance in vertices, relative to the paint radius. Two vertices from the
                    // centre with scaledRadius 4 gives 0.5; with paintExp 2 and no curve, the
                    // weight is 0.5² = 0.25.
                    float relative = Mathf.Sqrt((ix - x) * (ix - x) + (iz - z) * (iz - z)) / scaledRadius;
                    // Uses the paint curve when it has keys, otherwise power falloff. At or beyond
                    // the radius the base clamps to 0.
                    float weight = cut.m_paintCurve != null && cut.m_paintCurve.length != 0
                        ? cut.m_paintCurve.Evaluate(relative)
                        : Mathf.Pow(1f - Mathf.Clamp01(relative), cut.m_paintExp);
                    // For sided, rotated strokes, paint fades along the stroke's forward axis. A
                    // vertex straight ahead gets a dot of 1 and weight 0; one directly to the side
                    // keeps its full weight.
                    if (cut.m_sides && cut.m_rotation)
                    {
                        Vector3 side = new Vector3(ix - x, 0f, iz - z).normalized;
                        weight *= 1f - Mathf.Abs(Vector3.Dot(stroke.transform.forward, side));
                    }
                    if (weight * cut.m_paintStrength > 0f)
                        return true;
                }
        }
        return false;
    }

    /// <summary>
    /// Prefix on Create: hands the pending re-till to __state and clears it while new soil is
    /// created.
    /// </summary>
    private static void BeginSoilReplacement(out Retill __state)
    {
        __state = retill;
        retill = null;
    }

    /// <summary>
    /// Prefix on Remove. It returns false, skipping removal, only for a marker whose ZDO id is in
    /// the pending Keep set. With no re-till or no Keep set, the original runs.
    /// </summary>
    private static bool PreserveRetilledMarker(Component __instance)
    {
        if (retill?.Keep == null)
            return true;
        ZNetView view = __instance.GetComponent<ZNetView>();
        return !view || !view.IsValid() || !retill.Keep.Contains(view.GetZDO().m_uid);
    }

    /// <summary>
    /// Finalizer shared by PlacePiece and Create; it restores the value its matching prefix saved.
    /// </summary>
    private static void EndRetill(Retill __state) => retill = __state;

    /// <summary>
    /// Nulling isOrdinaryCultivate makes BeginRetill a no-op and CanDepleteCuisine false.
    /// </summary>
    private static void ClearDepletion()
    {
        retill = null;
        activeSoilMarkers = null;
        isOrdinaryCultivate = null;
    }
    /// <summary>
    /// Set whenever the Cuisine plugin is loaded with a live instance, whether or not any binding
    /// succeeded.
    /// </summary>
    internal static bool Installed { get; private set; }
    private static Func<Vector3, string, bool> canPlant;
    private static Func<Vector3, string, bool> ignoreBiome;
    private static Func<float> soilRadius;
    /// <summary>
    /// Upper bound for soil radius acceptance and for every range that Bound produces.
    /// </summary>
    internal const float MaxBrushRadius = 8f;
    internal static readonly int MarkerHash = "VC_SoilMarker".GetStableHashCode();
    private static FieldInfo soilPrefabName;
    /// <summary>
    /// Initialize requires Cuisine's KeySoilRadius to equal this hash before trusting marker ZDO
    /// data.
    /// </summary>
    internal static readonly int RadiusKey = "VC_SoilRadius".GetStableHashCode();
    internal const string FileName = "groundwork.valheimcuisine.yml";
    /// <summary>
    /// The six soil pieces handled here; BindCostRefresh must find a cost setting for each one or
    /// cost overrides stay unbound.
    /// </summary>
    private static readonly string[] Soils =
    {
        "VC_Soil_Fertilized", "VC_Soil_PeatEnriched", "VC_Soil_GoldenLoam",
        "VC_Soil_Primordial", "VC_Soil_SporeInfused", "VC_Soil_EitrFertilized"
    };
    /// <summary>
    /// Maps a soil prefab, ignoring case, to Cuisine's own cost ConfigEntry.
    /// </summary>
    private static readonly Dictionary<string, ConfigEntry<string>> CostSettings = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by ConfigEntry because GetPieceCost receives only the entry at Cuisine's parse site.
    /// </summary>
    private static readonly Dictionary<ConfigEntry<string>, NormalizedTerrainToolConfig> Rules = new();
    /// <summary>
    /// Entries whose last parse used the YAML override; ApplyAfterCuisine reports an override only
    /// for these.
    /// </summary>
    private static readonly HashSet<ConfigEntry<string>> AppliedCosts = new();
    /// <summary>
    /// Matches TryParseCost's out parameters, which the Func types cannot express.
    /// </summary>
    private delegate bool ParseCost(string spec, out Piece.Requirement[] rows, out string problem);
    private static ParseCost nativeParse;
    private static CustomSyncedValue<string> synced;
    private static Action<bool> nativeRefresh;
    /// <summary>
    /// True between a successful WorldReady and EndWorld.
    /// </summary>
    private static bool inWorld;
    internal const string Guid = "BrariTo.ValheimCuisine";

    /// <summary>
    /// True when Cuisine is absent, so planting is only blocked when Cuisine is present but
    /// unbound.
    /// </summary>
    internal static bool PlantingAvailable => !Installed || canPlant != null;
    /// <summary>
    /// At least MaxBrushRadius, so searches cover the widest brush; 0 when the soil radius is
    /// unbound.
    /// </summary>
    internal static float MarkerSearchRadius => soilRadius == null ? 0f : Mathf.Max(MaxBrushRadius, soilRadius());
    internal static bool CanProtectSoil => !Installed || soilRadius != null;

    internal static void Initialize(Harmony harmony)
    {
        // Runs before the plugin check, so the synced value exists whether or not Cuisine is
        // loaded.
        InitializeCostSync();
        if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(Guid, out PluginInfo plugin) || !plugin.Instance)
            return;
        Installed = true;
        Assembly assembly = plugin.Instance.GetType().Assembly;
        Type soils = assembly.GetType("ValheimCuisine.CultivatorSoils");
        // Runs even with a null soils type; it logs its own failure.
        BindCostRefresh(harmony, soils);
        try
        {
            if (soils == null) throw new MissingMemberException("CultivatorSoils");
            MethodInfo can = AccessTools.DeclaredMethod(soils, "CanPlantAt", new[] { typeof(Vector3), typeof(string) });
            MethodInfo biome = AccessTools.DeclaredMethod(soils, "BiomeIgnoredAt", new[] { typeof(Vector3), typeof(string) });
            Patches placement = Harmony.GetPatchInfo(AccessTools.DeclaredMethod(typeof(Player), nameof(Player.TryPlacePiece)));
            Patches ghost = Harmony.GetPatchInfo(AccessTools.DeclaredMethod(typeof(Player), nameof(Player.UpdatePlacementGhost)));
            // A Cuisine prefix on TryPlacePiece must call CanPlantAt, and a Cuisine postfix on
            // UpdatePlacementGhost must call BiomeIgnoredAt, before those methods are used as
            // predicates.
            if (placement is null || !placement.Prefixes.Any(p => Calls(p.PatchMethod, assembly, can))
                || ghost is null || !ghost.Postfixes.Any(p => Calls(p.PatchMethod, assembly, biome)))
                throw new MissingMethodException("active Cuisine planting predicates");
            ignoreBiome = (Func<Vector3, string, bool>)biome.CreateDelegate(typeof(Func<Vector3, string, bool>));
            canPlant = (Func<Vector3, string, bool>)can.CreateDelegate(typeof(Func<Vector3, string, bool>));
        }
        catch (Exception exception)
        {
            GroundworkPlugin.ModLogger.LogWarning("Cuisine grid and mass planting unavailable: " + exception.GetBaseException().Message);
        }
        try
        {
            // The marker prefab constant and the radius key must match this class's MarkerHash and
            // RadiusKey inputs, so ZDO lookups here read Cuisine's own marker data.
            if (soils == null || AccessTools.DeclaredField(soils, "MarkerPrefabName")?.GetRawConstantValue() as string != "VC_SoilMarker"
                || !Equals(AccessTools.DeclaredField(soils, "KeySoilRadius")?.GetValue(null), RadiusKey))
                throw new MissingMemberException("soil marker storage");
            soilRadius = (Func<float>)AccessTools.DeclaredPropertyGetter(soils, "SoilRadius")
                .CreateDelegate(typeof(Func<float>));
        }
        catch (Exception exception)
        {
            GroundworkPlugin.ModLogger.LogWarning("Soil depletion suspended while Cuisine soil cannot be identified: " + exception.GetBaseException().Message);
        }
        // Marker placement and depletion both need the soil radius.
        if (soilRadius != null)
        {
            BindMarkerPlacement(harmony, soils);
            BindDepletion(harmony, soils);
        }
        // Cell mode needs planting, soil protection and depletion all bound.
        if (PlantingAvailable && CanProtectSoil && isOrdinaryCultivate != null)
            CuisineCells.Install(harmony, assembly);
        CuisineSoilOverlay.Install(harmony, assembly);
    }

    /// <summary>
    /// Patches Create with MatchTerrainStroke so a soil marker takes the position and radius of the
    /// terrain stroke. It first checks that Create is static and void, calls RemoveCovered, reads
    /// KeySoilRadius, and is called together with the SoilRadius getter from a Cuisine PlacePiece
    /// postfix.
    /// </summary>
    private static void BindMarkerPlacement(Harmony harmony, Type soils)
    {
        try
        {
            Assembly game = soils.Assembly;
            var definition = game.GetType("ValheimCuisine.SoilDefinition", true);
            var markers = game.GetType("ValheimCuisine.SoilMarker", true);
            var prefabName = AccessTools.DeclaredField(definition, "PrefabName");
            var create = AccessTools.DeclaredMethod(markers, "Create", new[] { definition, typeof(Vector3), typeof(float) });
            var remove = AccessTools.DeclaredMethod(markers, "RemoveCovered", new[] { typeof(Vector3), typeof(float) });
            var radius = AccessTools.DeclaredField(soils, "KeySoilRadius");
            var radiusGetter = AccessTools.DeclaredPropertyGetter(soils, "SoilRadius");
            var placement = Harmony.GetPatchInfo(AccessTools.DeclaredMethod(typeof(Player), nameof(Player.PlacePiece)));
            if (prefabName?.FieldType != typeof(string) || prefabName.IsStatic || create?.IsStatic != true
                || create.ReturnType != typeof(void) || remove == null || !Calls(create, game, remove)
                || !PatchProcessor.GetOriginalInstructions(create).Any(i => i.LoadsField(radius))
                || placement is null || !placement.Postfixes.Any(
                    p => Calls(p.PatchMethod, game, create) && Calls(p.PatchMethod, game, radiusGetter)
                ))
                throw new MissingMethodException("Cuisine soil marker placement and radius storage");
            harmony.Patch(create, prefix: new HarmonyMethod(typeof(ValheimCuisineCompat), nameof(MatchTerrainStroke)));
            // Assigned only after the patch succeeds; MatchTerrainStroke and ApplyAfterCuisine
            // treat null as unbound.
            soilPrefabName = prefabName;
        }
        catch (Exception exception)
        {
            GroundworkPlugin.ModLogger.LogWarning("Cuisine soil brush integration unavailable: " + exception.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Arguments bind by position: __0 is the soil definition, __1 the position, __2 the radius.
    /// Both are ref, so TakeCuisineFootprint's changes reach Create's body.
    /// </summary>
    private static void MatchTerrainStroke(object __0, ref Vector3 __1, ref float __2)
    {
        string prefab = soilPrefabName?.GetValue(__0) as string;
        if (prefab != null)
            TerrainToolRangeSystem.TakeCuisineFootprint(prefab, ref __1, ref __2);
    }

    /// <summary>
    /// True only when the patch method is declared in the given assembly and its original IL calls
    /// the target; a null target gives false, so patches from other assemblies never count.
    /// </summary>
    private static bool Calls(MethodInfo patch, Assembly assembly, MethodInfo target)
        =>
            target != null && patch.DeclaringType?.Assembly == assembly
            && PatchProcessor.GetOriginalInstructions(patch).Any(i => i.Calls(target));

    /// <summary>
    /// Only the toadstool sapling qualifies. It returns true when a Cuisine prefix on
    /// Plant.UpdateHealth gets the soil, asks IgnoresBiomeFor and writes m_biome, and a finalizer
    /// from the same class also writes m_biome.
    /// </summary>
    internal static bool HasSoilControlledBiomes(string prefab)
    {
        if (prefab != "VC_Sapling_Toadstool" || canPlant == null || ignoreBiome == null)
            return false;
        try
        {
            Type patch = ignoreBiome.Method.DeclaringType;
            Type soil = patch.Assembly.GetType("ValheimCuisine.SoilDefinition");
            if (soil == null)
                return false;
            MethodInfo getSoil = AccessTools.DeclaredMethod(patch, "GetSoilOf", new[] { typeof(Component) });
            MethodInfo ignores = AccessTools.DeclaredMethod(soil, "IgnoresBiomeFor", new[] { typeof(string) });
            FieldInfo mask = AccessTools.DeclaredField(typeof(Plant), "m_biome");
            MethodInfo target = AccessTools.DeclaredMethod(typeof(Plant), nameof(Plant.UpdateHealth), new[] { typeof(double) });
            Patches patches = target == null ? null : Harmony.GetPatchInfo(target);
            if (patches == null || getSoil?.ReturnType != soil
                || ignores?.ReturnType != typeof(bool) || mask == null)
                return false;
            foreach (HarmonyLib.Patch candidate in patches.Prefixes)
            {
                MethodInfo method = candidate.PatchMethod;
                if (method.DeclaringType?.Assembly != patch.Assembly)
                    continue;
                var instructions = PatchProcessor.GetOriginalInstructions(method);
                if (instructions.Any(i => i.Calls(getSoil)) && instructions.Any(i => i.Calls(ignores))
                    && instructions.Any(i => i.StoresField(mask))
                    && patches.Finalizers.Any(
                            f => f.PatchMethod.DeclaringType == method.DeclaringType
                                && PatchProcessor.GetOriginalInstructions(f.PatchMethod).Any(i => i.StoresField(mask))
                        ))
                    return true;
            }
        }
        catch (Exception)
        {
            // A partial growth patch must not override the native biome check.
        }
        return false;
    }

    /// <summary>
    /// Always true without Cuisine; with Cuisine but no bound predicate, always false.
    /// </summary>
    internal static bool Accepts(Vector3 at, string piece)
        => !Installed || (canPlant?.Invoke(at, piece) ?? false);

    internal static bool IgnoresBiome(Vector3 at, string piece)
        => ignoreBiome?.Invoke(at, piece) ?? false;

    /// <summary>
    /// ShutdownCosts runs EndWorld, which may still call nativeRefresh before it is nulled.
    /// </summary>
    internal static void Shutdown()
    {
        CuisineCells.Shutdown();
        CuisineSoilOverlay.Clear();
        ClearDepletion();
        ShutdownCosts();
        Installed = false;
        ignoreBiome = null;
        canPlant = null;
        soilRadius = null;
        soilPrefabName = null;
    }

    private static void InitializeCostSync()
    {
        CuisineCells.InitializeModeSync();
        // Starts empty; ReloadFile on the server assigns the file text.
        synced = new(GroundworkPlugin.ConfigSync, "groundwork_valheimcuisine_costs", "");
        synced.ValueChanged += ApplySyncedCosts;
    }

    /// <summary>
    /// Collects Cuisine's cost entry for all six soils, then transpiles RefreshPieceData so it
    /// parses through GetPieceCost, and adds a postfix that republishes rules. nativeRefresh is
    /// assigned last, so its null checks elsewhere mean overrides are unavailable.
    /// </summary>
    private static void BindCostRefresh(Harmony harmony, Type soils)
    {
        try
        {
            if (soils == null) throw new MissingMemberException("CultivatorSoils");
            MethodInfo refresh = AccessTools.DeclaredMethod(soils, "RefreshPieceData", new[] { typeof(bool) });
            MethodInfo parse = AccessTools.DeclaredMethod(soils, "TryParseCost", new[] { typeof(string), typeof(Piece.Requirement[]).MakeByRefType(), typeof(string).MakeByRefType() });
            MethodInfo byPiece = AccessTools.DeclaredMethod(soils, "GetByPrefabName", new[] { typeof(string) });
            FieldInfo cost = byPiece == null ? null : AccessTools.DeclaredField(byPiece.ReturnType, "Cost");
            if (refresh?.IsStatic != true || refresh.ReturnType != typeof(void)
                || parse?.IsStatic != true || parse.ReturnType != typeof(bool)
                || byPiece?.IsStatic != true || cost?.FieldType != typeof(ConfigEntry<string>))
                throw new MissingMethodException("Cuisine soil cost refresh");
            foreach (string soil in Soils)
            {
                // A soil without a definition or a string cost setting aborts the whole binding.
                object entry = byPiece.Invoke(null, new object[] { soil });
                if (entry == null || !(cost.GetValue(entry) is ConfigEntry<string> setting))
                    throw new MissingMemberException("Cuisine cost setting for " + soil);
                CostSettings.Add(soil, setting);
            }
            var reload = (Action<bool>)refresh.CreateDelegate(typeof(Action<bool>));
            nativeParse = (ParseCost)parse.CreateDelegate(typeof(ParseCost));
            harmony.Patch(refresh,
                transpiler: new HarmonyMethod(typeof(ValheimCuisineCompat), nameof(UseYamlCost)),
                postfix: new HarmonyMethod(typeof(ValheimCuisineCompat), nameof(ApplyAfterCuisine)));
            nativeRefresh = reload;
        }
        catch (Exception exception)
        {
            GroundworkPlugin.ModLogger.LogWarning("Cuisine soil cost overrides unavailable: " + exception.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Expects the site `ldfld Cost; get_Value; ldloca; ldloca; call TryParseCost` to appear
    /// exactly once, plus a store to Piece.m_resources. Turning get_Value into a nop leaves the
    /// ConfigEntry itself on the stack, and the call is redirected to GetPieceCost, whose first
    /// parameter takes that entry.
    /// </summary>
    private static IEnumerable<CodeInstruction> UseYamlCost(IEnumerable<CodeInstruction> instructions, MethodBase original)
    {
        var code = instructions.ToList();
        MethodInfo parse = nativeParse.Method;
        FieldInfo cost = AccessTools.DeclaredField(
            AccessTools.DeclaredMethod(original.DeclaringType, "GetByPrefabName").ReturnType,
            "Cost"
        );
        // `call < 4` rejects both a missing call (-1) and one with too few instructions before it.
        int call = code.FindIndex(op => op.Calls(parse));
        bool Address(CodeInstruction op) => op.opcode == OpCodes.Ldloca || op.opcode == OpCodes.Ldloca_S;
        if (
            call < 4 || code.Skip(call + 1).Any(op => op.Calls(parse))
            || !code[call - 4].LoadsField(cost) || !code[call - 3].Calls(AccessTools.PropertyGetter(typeof(ConfigEntry<string>), nameof(ConfigEntry<string>.Value)))
            || !Address(code[call - 2]) || !Address(code[call - 1])
            || !code.Any(op => op.StoresField(AccessTools.Field(typeof(Piece), nameof(Piece.m_resources))))
        )
            throw new MissingMethodException("Cuisine's soil recipe parsing call");
        // A nop rather than a removal keeps any labels or blocks attached to that instruction.
        code[call - 3].opcode = OpCodes.Nop;
        code[call - 3].operand = null;
        code[call].operand = AccessTools.DeclaredMethod(typeof(ValheimCuisineCompat), nameof(GetPieceCost));
        return code;
    }

    /// <summary>
    /// Uses the YAML cost only in a world, only for a rule with an override, and only when the
    /// built rows match the rule's cost count; an empty result is accepted only when no alternative
    /// cost is requested. Otherwise it unmarks the entry and parses Cuisine's own text.
    /// </summary>
    private static bool GetPieceCost(ConfigEntry<string> setting, out Piece.Requirement[] rows, out string problem)
    {
        if (
            inWorld && Rules.TryGetValue(setting, out NormalizedTerrainToolConfig rule)
            && rule.HasCostOverride
        ) {
            rows = TerrainToolRangeSystem.BuildRequirements(ObjectDB.instance, rule);
            if (rows.Length == rule.Cost.Length && (rows.Length > 0 || !rule.UseAlternativeCost))
            {
                AppliedCosts.Add(setting);
                problem = "";
                return true;
            }
        }
        AppliedCosts.Remove(setting);
        return nativeParse(setting.Value, out rows, out problem);
    }

    internal static bool OwnsSoil(string prefabName)
        => Installed && Soils.Contains(prefabName, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Repeated calls do nothing once inWorld is set. The Cultivator prefab must exist in ObjectDB.
    /// Synced costs are applied first, then the server loads its file.
    /// </summary>
    internal static void WorldReady()
    {
        if (
            inWorld || nativeRefresh == null || !ZNet.instance || !ZNetScene.instance
            || !ObjectDB.instance || !ObjectDB.instance.GetItemPrefab("Cultivator")
        ) return;
        inWorld = true;
        ApplySyncedCosts();
        if (ZNet.instance.IsServer()) ReloadFile();
    }

    /// <summary>
    /// Server only. It writes a default file when none exists, and pushes the text only when it
    /// differs and parses, so an invalid edit keeps the last good value.
    /// </summary>
    internal static void ReloadFile()
    {
        if (
            !inWorld || nativeRefresh == null || !ZNet.instance || !ZNet.instance.IsServer()
            || synced == null
        ) return;
        string path = Path.Combine(GroundworkPlugin.YamlConfigDirectoryPath, FileName);
        try
        {
            if (!File.Exists(path))
            {
                // Writing the default reads item prefabs from parsed cost rows, so it waits for
                // ObjectDB.
                if (!ObjectDB.instance) return;
                WriteInitialFile(path);
            }
            string yaml = File.ReadAllText(path);
            if (
                synced.Value != yaml
                && GroundworkConfigLoader.TryParseTerrainToolsYaml(yaml, out _, FileName)
            ) synced.AssignLocalValue(yaml);
        }
        catch (IOException exception)
        {
            GroundworkPlugin.ModLogger.LogWarning("Could not read groundwork.valheimcuisine.yml: " + exception.Message);
        }
        catch (UnauthorizedAccessException exception)
        {
            GroundworkPlugin.ModLogger.LogWarning("Could not access groundwork.valheimcuisine.yml: " + exception.Message);
        }
    }

    /// <summary>
    /// Builds Cultivator → soil → {cost, range} from Cuisine's live cost strings, writes the
    /// embedded template header and then that YAML to a unique temp file, and moves it into place.
    /// </summary>
    private static void WriteInitialFile(string path)
    {
        var root = new YamlMappingNode();
        foreach (string soil in Soils)
        {
            var settings = new YamlMappingNode();
            root.Add(soil, settings);
            if (nativeParse(CostSettings[soil].Value, out Piece.Requirement[] rows, out string error))
            {
                var cost = new YamlMappingNode();
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (Piece.Requirement row in rows)
                {
                    string item = row.m_resItem.gameObject.name;
                    // Cost rows become YAML keys, so the reserved name "or" and repeated items
                    // stop the loop. Cost is added only when every row was copied; otherwise no
                    // cost key is written and the warning gives the reason.
                    if (item == "or")
                    {
                        error = "the item name 'or' is reserved in a YAML cost";
                        break;
                    }
                    if (!seen.Add(item))
                    {
                        error = "duplicate cost item '" + item + "'";
                        break;
                    }
                    cost.Add(item, row.m_amount.ToString(CultureInfo.InvariantCulture));
                }
                if (cost.Children.Count == rows.Length) settings.Add("cost", cost);
            }
            if (!settings.Children.ContainsKey("cost"))
                GroundworkPlugin.ModLogger.LogWarning("groundwork.valheimcuisine.yml: keeping Cuisine's live cost for " + soil + ": " + error);
            // Default range: enabled, 1 to 8.
            settings.Add("range", new YamlMappingNode {
                Style = YamlDotNet.Core.Events.MappingStyle.Flow,
                Children = { { "enabled", "true" }, { "min", "1" }, { "max", "8" } }
            });
        }
        using var template = new StreamReader(typeof(ValheimCuisineCompat).Assembly.GetManifestResourceStream("Groundwork.Resources.Defaults." + FileName));
        string temp = path + "." + System.Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new StreamWriter(temp))
            {
                stream.WriteLine(template.ReadToEnd().TrimEnd());
                new YamlStream(new YamlDocument(new YamlMappingNode { { "Cultivator", root } })).Save(stream, false);
            }
            // A move that fails because the file now exists is ignored; finally removes any
            // leftover temp file.
            try { File.Move(temp, path); } catch (IOException) when (File.Exists(path)) { }
        }
        finally { File.Delete(temp); }
    }

    private static void ApplySyncedCosts()
    {
        if (
            !inWorld || nativeRefresh == null || synced == null || !ZNet.instance
            || (!ZNet.instance.IsServer() && (GroundworkPlugin.ConfigSync.IsSourceOfTruth || synced.LocalBaseValue == null))
        ) return;
        // Unparseable YAML leaves the previous Rules in place.
        if (!GroundworkConfigLoader.TryParseTerrainToolsYaml(synced.Value, out IReadOnlyList<NormalizedTerrainToolConfig> settings, FileName))
            return;
        // Keeps only Cultivator rows that name one of the six soils, keyed by that soil's
        // ConfigEntry.
        Rules.Clear();
        foreach (NormalizedTerrainToolConfig setting in settings)
            if (
                string.Equals(setting.ToolPrefabName, "Cultivator", StringComparison.OrdinalIgnoreCase)
                && CostSettings.TryGetValue(setting.PiecePrefabName, out ConfigEntry<string> cost)
            ) Rules[cost] = setting;
        // AppliedCosts is refilled by the transpiled refresh, whose postfix then publishes the
        // rules.
        AppliedCosts.Clear();
        nativeRefresh(false);
    }

    /// <summary>
    /// Postfix on Cuisine's refresh. It clears the Cuisine rules and publishes one rule per enabled
    /// soil piece on the Cultivator's table.
    /// </summary>
    private static void ApplyAfterCuisine()
    {
        TerrainToolRangeSystem.ClearCuisineRules(false);
        if (!inWorld || !ObjectDB.instance) return;
        GameObject tool = ObjectDB.instance.GetItemPrefab("Cultivator");
        PieceTable pieces = tool ? tool.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces : null;
        if (!pieces) return;
        foreach (string prefab in Soils)
        {
            Piece piece = TerrainToolRangeSystem.FindPiece(pieces, prefab);
            if (!piece || !piece.m_enabled) continue;
            ConfigEntry<string> cost = CostSettings[prefab];
            Rules.TryGetValue(cost, out NormalizedTerrainToolConfig yaml);
            bool override_ = yaml?.HasCostOverride == true && AppliedCosts.Contains(cost);
            TerrainOp.Settings settings = piece.GetComponent<TerrainOp>()?.m_settings;
            float radius = soilRadius?.Invoke() ?? 0f;
            // The brush matches the soil when it clears and paints Cultivate with the soil radius,
            // and that radius lies between 1 and 8.
            bool land = soilPrefabName != null && settings != null
                && settings.m_paintCleared && settings.m_paintType == TerrainModifier.PaintType.Cultivate
                && Mathf.Approximately(radius, settings.m_paintRadius) && radius >= 1f && radius <= MaxBrushRadius;
            // Pieces with neither a matching brush nor an applied cost override get no rule.
            if (!land && !override_) continue;
            // Range stays on unless YAML turns it off; it is reshaped only when YAML turns it on.
            // For example, radius 3 with YAML min 2 and max 12 gives 2..8. Without a max, the
            // maximum is 8. Without reshaping, min, max and default all equal 3.
            bool range = land && (yaml?.HasRangeEnabled != true || yaml.RangeEnabled);
            bool reshape = range && yaml?.RangeEnabled == true;
            float minimum = reshape ? Bound(yaml.MinRange, 1f) : radius;
            float maximum = reshape ? Mathf.Max(minimum, yaml.HasMaxRange ? Bound(yaml.MaxRange, radius) : MaxBrushRadius) : radius;
            TerrainToolRangeSystem.SetCuisineRule(new NormalizedTerrainToolConfig {
                ToolPrefabName = "Cultivator",
                PiecePrefabName = prefab,
                RangeEnabled = range,
                MinRange = minimum,
                MaxRange = maximum,
                DefaultRange = reshape ? Bound(yaml.DefaultRange, radius) : radius,
                HasCostOverride = override_,
                UseAlternativeCost = override_ && yaml.UseAlternativeCost,
                MaterialCostFactor = Factor(yaml?.MaterialCostFactor),
                StaminaCostFactor = Factor(yaml?.StaminaCostFactor),
                DurabilityFactor = Factor(yaml?.DurabilityFactor),
            }, piece, radius, piece.m_resources, land ? settings : null);
        }
    }
    /// <summary>
    /// Values that are not positive, NaN or infinite give the fallback; others are clamped to 1..8,
    /// so 0.5 becomes 1 and 20 becomes 8.
    /// </summary>
    private static float Bound(float value, float fallback)
        => !(value > 0f) || float.IsInfinity(value) ? fallback : Mathf.Clamp(value, 1f, MaxBrushRadius);

    /// <summary>
    /// Null, NaN or infinite gives a neutral factor of 1.
    /// </summary>
    private static float Factor(float? value)
        => value is float result && !float.IsNaN(result) && !float.IsInfinity(result)
            ? result
            : 1f;

    /// <summary>
    /// Refreshes only if something may have been applied. With inWorld now false, GetPieceCost
    /// falls back to Cuisine's native parse, so the refresh restores Cuisine's own costs.
    /// </summary>
    internal static void EndWorld()
    {
        bool applied = inWorld || Rules.Count > 0;
        inWorld = false;
        Rules.Clear();
        AppliedCosts.Clear();
        TerrainToolRangeSystem.ClearCuisineRules(true);
        if (applied && ObjectDB.instance) nativeRefresh?.Invoke(false);
    }

    private static void ShutdownCosts()
    {
        EndWorld();
        // Unsubscribes before dropping the synced value, so no later change reaches
        // ApplySyncedCosts.
        if (synced != null) synced.ValueChanged -= ApplySyncedCosts;
        synced = null; nativeRefresh = null; nativeParse = null; CostSettings.Clear();
    }

    /// <summary>
    /// State of one re-till: the prefab and placement point fixed at BeginRetill, and the marker
    /// ids to keep, created on the first match.
    /// </summary>
    private sealed class Retill
    {
        internal readonly string Prefab;
        internal readonly Vector3 Position;
        internal HashSet<ZDOID> Keep;

        public Retill(string prefab, Vector3 position)
        {
            Prefab = prefab;
            Position = position;
        }
    }
}
