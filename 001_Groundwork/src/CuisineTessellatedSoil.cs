using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Groundwork;

// Draws cultivated soil on a tessellated copy of each vanilla heightmap tile
// without changing terrain data: every quad with a cultivated corner sample
// becomes one quad of a mesh drawn with the bundled Cuisine soil shader, one
// submesh per tile.
internal sealed class CuisineTessellatedSoil
{
  /// <summary>
  /// Short-circuiting means the one-time bundle load in GetSurface runs only once tessellation is
  /// supported and the keyword is on; after that a null material keeps this false.
  /// </summary>
  internal static bool Enabled => SystemInfo.supportsTessellationShaders && Shader.IsKeywordEnabled("TESSELATION_ON") && GetSurface();
  private static Material surface;
  /// <summary>
  /// Set before loading, so a failed load is not retried until Shutdown clears it.
  /// </summary>
  private static bool loadAttempted;
  /// <summary>
  /// Together with sampledFrame, this records which tile mesh's colors, normals and tangents are
  /// held in the Tile* lists, and in which frame they were read.
  /// </summary>
  private static Mesh sampledGeometry;
  private static int sampledFrame;
  /// <summary>
  /// The number of slots Apply gave the renderer, which Restore uses to clear property blocks; it
  /// stays zero if Apply never assigned materials.
  /// </summary>
  private int assignedSlots;

  /// <summary>
  /// These two lists run in parallel: tiles[i] owns submesh i, and indexEnds[i] is the Triangles
  /// count after that tile, so submesh i spans from the previous end (or 0) up to indexEnds[i].
  /// </summary>
  private readonly List<Heightmap> tiles = new List<Heightmap>();
  private readonly List<int> indexEnds = new List<int>();
  private readonly Mesh mesh = new Mesh { name = "Groundwork tessellated Cuisine soil" };

  /// <summary>
  /// These are scratch buffers shared by every instance and valid only until the next Apply clears
  /// them.
  /// </summary>
  private static readonly List<Heightmap> Maps = new List<Heightmap>();
  private static readonly List<Color32> TileColors = new List<Color32>();
  private static readonly List<Color32> Colors = new List<Color32>();
  private static readonly List<Vector3> TileNormals = new List<Vector3>();
  private static readonly List<Vector3> Vertices = new List<Vector3>();
  private static readonly List<Vector3> Normals = new List<Vector3>();
  private static readonly List<Vector4> TileTangents = new List<Vector4>();
  private static readonly List<Vector4> Tangents = new List<Vector4>();
  private static readonly List<Vector2> Uv = new List<Vector2>();
  private static readonly List<Vector2> Coverage = new List<Vector2>();
  private static readonly List<int> Triangles = new List<int>();
  private static readonly MaterialPropertyBlock Properties = new MaterialPropertyBlock();
  /// <summary>
  /// These extra textures and floats are copied only when the source uses the SoilOverlay shader.
  /// </summary>
  private static readonly string[] SoilTextures = { "_BumpMap", "_EmissionMap" };
  private static readonly string[] SoilFloats = { "_BumpScale", "_EmissionStrength", "_Glow" };

  // Loads the soil shader once from the embedded asset bundle built for the
  // running platform; other platforms keep the vanilla path.
  private static Material GetSurface()
  {
    if (loadAttempted) return surface;
    loadAttempted = true;
    string variant;
    switch (Application.platform)
    {
      case RuntimePlatform.WindowsPlayer: variant = "StandaloneWindows64"; break;
      case RuntimePlatform.LinuxPlayer: variant = "StandaloneLinux64"; break;
      // Any other runtime, the editor included, gets no material, so Enabled stays false.
      default: return null;
    }
    AssetBundle bundle = null;
    try
    {
      using (Stream stream = typeof(CuisineTessellatedSoil).Assembly.GetManifestResourceStream("Groundwork.Shaders." + variant + ".bundle"))
      {
        // A missing resource is raised as an exception so it takes the same warning path as an
        // unsupported shader.
        if (stream == null) throw new FileNotFoundException(variant);
        bundle = AssetBundle.LoadFromStream(stream);
        Shader shader = bundle ? bundle.LoadAsset<Shader>("assets/cuisinesoil.shader") : null;
        if (shader && shader.isSupported)
          surface = new Material(shader) { name = "Groundwork Cuisine soil", hideFlags = HideFlags.DontSave };
        else
          throw new InvalidOperationException("No supported soil shader for " + SystemInfo.graphicsDeviceType);
      }
    }
    catch (Exception e)
    {
      GroundworkPlugin.ModLogger.LogWarning("Cuisine tessellated soil unavailable: " + e.Message);
    }
    finally
    {
      // Unload(false) frees the bundle but keeps the assets already loaded, so the shader the
      // material uses survives.
      if (bundle) bundle.Unload(false);
    }
    return surface;
  }

  internal static void Shutdown()
  {
    // The shader came from the bundle and is owned here, so it is destroyed along with the
    // material.
    if (surface) { Shader shader = surface.shader; UnityEngine.Object.Destroy(surface); UnityEngine.Object.Destroy(shader); }
    // Clearing loadAttempted lets the next Enabled read load the bundle again.
    surface = null; loadAttempted = false; sampledGeometry = null; Maps.Clear();
  }

  // Terrain edits can replace the whole mesh object; drop the cache so
  // the new surface is re-sampled on the next rebuild.
  internal static void InvalidateTerrainData() => sampledGeometry = null;

  // Source materials the tessellated surface can stand in for.
  internal static bool Knows(Material source) =>
    source && source.shader && (source.shader.name == "ValheimCuisine/SoilOverlay" ||
      source.shader.name == "Sprites/Default" || source.shader.name == "UI/Default" ||
      source.shader.name == "Legacy Shaders/Particles/Alpha Blended");

  /// <summary>
  /// Returns false without touching the filter or renderer when no tile qualifies or any tile fails
  /// a check. On success it swaps in the rebuilt mesh with one surface slot per tile.
  /// </summary>
  internal bool Apply(MeshFilter filter, MeshRenderer renderer, Material source, Vector3 center, float radius, CuisineCellRenderer.Region? grid = null)
  {
    Maps.Clear();
    if (grid.HasValue) Maps.Add(grid.Value.Tile); // the one tile a cell-grid Region reads
    else Heightmap.FindHeightmap(center, radius, Maps);
    tiles.Clear();
    indexEnds.Clear();
    Vertices.Clear(); Normals.Clear(); Tangents.Clear(); Colors.Clear(); Uv.Clear(); Coverage.Clear(); Triangles.Clear();
    foreach (Heightmap tile in Maps)
    {
      // Distant-LOD tiles and tiles without a paint mask are skipped; they do not reject the
      // region.
      if (!tile || tile.IsDistantLod || !tile.GetPaintMask())
        continue;
      // A disc spanning more than 64 quads, or a tile whose material, shader LOD
      // or mesh is not the vanilla heightmap's, leaves the region to the vanilla path.
      bool grids = grid.HasValue;
      // At scale 1, a radius of 64 passes and 65 rejects; grid Regions skip this size test.
      if (tile.m_scale <= 0f || (!grids && radius / tile.m_scale > 64f)) return false;
      Material tileMaterial = tile.GetComponent<MeshRenderer>()?.sharedMaterial;
      Mesh tileMesh = tile.GetComponent<MeshFilter>()?.sharedMesh;
      // A shader or global LOD cap between 1 and 249 rejects, while 0 means no cap. The vertex
      // count must be (width+1)² so that AddTile's index x + z*(width+1) lands on the right
      // vertex.
      if (!tileMaterial || !tileMaterial.shader || tileMaterial.shader.name != "Custom/Heightmap" ||
        !tileMaterial.HasProperty("_Tess") || !tileMaterial.HasProperty("_ClearedMaskTex") ||
        !tileMaterial.HasProperty("_WaterLevel") ||
        (tileMaterial.shader.maximumLOD > 0 && tileMaterial.shader.maximumLOD < 250) ||
        (Shader.globalMaximumLOD > 0 && Shader.globalMaximumLOD < 250) ||
        (!tileMesh || tileMesh.vertexCount != (tile.m_width + 1) * (tile.m_width + 1) || !tileMesh.isReadable))
        return false;
      // The frame check keeps the cached arrays no older than the current frame. Alternating
      // between two tile meshes makes each switch re-read.
      if (sampledGeometry != tileMesh || sampledFrame != Time.frameCount)
      {
        tileMesh.GetColors(TileColors); tileMesh.GetNormals(TileNormals); tileMesh.GetTangents(TileTangents);
        sampledGeometry = tileMesh; sampledFrame = Time.frameCount;
      }
      // AddTile indexes these lists per vertex, so a mesh that lacks any of the three channels
      // rejects the region.
      if (TileColors.Count != tileMesh.vertexCount || TileNormals.Count != tileMesh.vertexCount || TileTangents.Count != tileMesh.vertexCount)
        return false;
      AddTile(tile, center, radius, grid);
      tiles.Add(tile);
      // This records where this tile's triangles end, which marks its submesh boundary.
      indexEnds.Add(Triangles.Count);
    }
    if (tiles.Count == 0) return false;
    mesh.Clear();
    // More than 65535 vertices cannot be addressed with 16-bit indices.
    if (Vertices.Count > ushort.MaxValue) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
    mesh.SetVertices(Vertices); mesh.SetNormals(Normals); mesh.SetTangents(Tangents);
    mesh.SetColors(Colors); mesh.SetUVs(0, Uv); mesh.SetUVs(1, Coverage);
    mesh.subMeshCount = tiles.Count;
    int first = 0;
    // If two tiles end at 12 and 30, submesh 0 gets indices 0–11 and submesh 1 gets 12–29. Bounds
    // are skipped per submesh because they are recalculated once below.
    for (int subMesh = 0; subMesh < tiles.Count; subMesh++)
    {
      mesh.SetTriangles(Triangles, first, indexEnds[subMesh] - first, subMesh, false);
      first = indexEnds[subMesh];
    }
    mesh.RecalculateBounds();
    Bounds bounds = mesh.bounds;
    // Expand adds 10 to the height, which is 5 above and 5 below the vertex extremes.
    bounds.Expand(new Vector3(0f, 10f, 0f));
    mesh.bounds = bounds;
    Material[] visibleMaterials = new Material[tiles.Count];
    for (int subMesh = 0; subMesh < visibleMaterials.Length; subMesh++)
      visibleMaterials[subMesh] = surface;
    filter.sharedMesh = mesh;
    renderer.sharedMaterials = visibleMaterials;
    assignedSlots = visibleMaterials.Length;
    // Slot i must match submesh i, which is why RefreshProperties walks tiles in the same order.
    RefreshProperties(renderer, source, center, radius);
    return true;
  }

  /// <summary>
  /// This only destroys the mesh; Restore is the path that also returns the filter and renderer to
  /// their original state.
  /// </summary>
  internal void Release() => UnityEngine.Object.Destroy(mesh);

  // Per-slot uniforms from each tile's live heightmap material and the source material.
  internal void RefreshProperties(MeshRenderer renderer, Material source, Vector3 center, float radius)
  {
    if (!renderer || !source) return;
    for (int slot = 0; slot < tiles.Count; slot++)
    {
      Heightmap tile = tiles[slot];
      // A destroyed tile keeps whatever property block its slot last received.
      if (!tile) continue;
      Material rootMaterial = tile.GetComponent<MeshRenderer>().sharedMaterial;
      Properties.Clear();
      Properties.SetTexture("_ClearedMaskTex", tile.GetPaintMask());
      // This packs the disc centre's x and z, its radius, and the tile's quad width into one
      // vector.
      Properties.SetVector("_SoilDisc", new Vector4(center.x, center.z, radius, tile.m_width));
      // Sourced from the tile's live heightmap material.
      Properties.SetFloat("_Tess", rootMaterial.GetFloat("_Tess"));
      Properties.SetFloat("_HeightmapY", tile.transform.position.y);
      Properties.SetFloat("_WaterLevel", rootMaterial.GetFloat("_WaterLevel"));
      if (source.mainTexture) Properties.SetTexture("_MainTex", source.mainTexture);
      Properties.SetColor("_Color", source.color);

      // A SoilOverlay source also lends its normal map, emission map and strength floats.
      if (source.shader.name == "ValheimCuisine/SoilOverlay")
      {
        foreach (string name in SoilTextures)
        {
          Texture value = source.GetTexture(name);
          if (value) Properties.SetTexture(name, value);
        }
        foreach (string name in SoilFloats)
          Properties.SetFloat(name, source.GetFloat(name));
      }
      else Properties.SetFloat("_Unlit", 1f); // non-Cuisine source material
      // The block is bound per slot, so every tile's submesh reads its own tile's mask and
      // heights.
      renderer.SetPropertyBlock(Properties, slot);
    }
  }

  internal void Restore(MeshFilter filter, MeshRenderer renderer, Mesh original, Material material)
  {
    // The renderer is reset only if Apply reached material assignment.
    if (renderer && assignedSlots > 0)
    {
      for (int slot = 0; slot < assignedSlots; slot++) renderer.SetPropertyBlock(null, slot);
      renderer.sharedMaterials = new Material[] { material };
    }
    // The original mesh is put back only while the filter still shows this mesh, so a mesh
    // assigned since then is left in place.
    if (filter && filter.sharedMesh == mesh) filter.sharedMesh = original;
    UnityEngine.Object.Destroy(mesh);
  }

  // One quad per heightmap quad inside the disc (or the Region's quad rectangle)
  // that has a cultivated corner sample; the corner mask and category value
  // go into the second UV channel.
  private static void AddTile(Heightmap tile, Vector3 center, float radius, CuisineCellRenderer.Region? grid)
  {
    int width = tile.m_width;
    float scale = tile.m_scale;
    // Tiles are centred on their transform, so a 64-wide tile at scale 1 placed at x=100 has
    // origin x=68.
    Vector3 origin = tile.transform.position - new Vector3(width * scale * 0.5f, 0f, width * scale * 0.5f);
    // A Region supplies its own quad rectangle in place of the disc bounds.
    int minX = Mathf.Max(0, Mathf.FloorToInt((center.x - radius - origin.x) / scale));
    // Quad bounds are clamped to 0..width. With centre x 80, radius 5, origin 68 and scale 1, minX
    // is 7 and maxX is 17.
    int minZ = Mathf.Max(0, Mathf.FloorToInt((center.z - radius - origin.z) / scale));
    int maxX = Mathf.Min(width, Mathf.CeilToInt((center.x + radius - origin.x) / scale));
    int maxZ = Mathf.Min(width, Mathf.CeilToInt((center.z + radius - origin.z) / scale));
    // The Region's rectangle replaces the disc bounds unclamped.
    if (grid.HasValue) { RectInt cells = grid.Value.Quads; minX = cells.xMin; maxX = cells.xMax; minZ = cells.yMin; maxZ = cells.yMax; }
    for (int qz = minZ; qz < maxZ; qz++)
      for (int qx = minX; qx < maxX; qx++)
      {
        // Four samples per quad, bit = dx + 2 * dz from the bottom-left corner.
        int mask = 0, types = 0;
        // Without a grid, samples sit at the quarter points, so quad 7 tests x 7.25 and 7.75
        // (times scale). A cultivated top-right sample alone sets bit 3, giving mask 8.
        if (grid.HasValue) mask = grid.Value.CornerMasks(qx, qz, out types);
        else
          for (int dz = 0; dz < 2; dz++)
            for (int dx = 0; dx < 2; dx++)
              if (tile.IsCultivated(origin + new Vector3((qx + 0.25f + dx * 0.5f) * scale, 0f, (qz + 0.25f + dz * 0.5f) * scale)))
                mask |= 1 << (dx + 2 * dz);
        // Quads with no cultivated sample add no geometry.
        if (mask == 0) continue;

        int vertexStart = Vertices.Count;
        for (int dz = 0; dz < 2; dz++)
          for (int dx = 0; dx < 2; dx++)
          {
            int x = qx + dx, z = qz + dz;
            // For width 64, x 8 and z 3, the index is 8 + 3*65 = 203.
            int index = x + z * (width + 1);
            // Positions are stored relative to center, and the height comes from GetHeight rather
            // than from the mesh.
            Vertices.Add(origin - center + new Vector3(x * scale, tile.GetHeight(x, z), z * scale));
            // The tile mesh's own normals, tangents and colors.
            Normals.Add(TileNormals[index]);
            Tangents.Add(TileTangents[index]);
            Colors.Add(TileColors[index]);
            // UVs span 0..1 across the whole tile.
            Uv.Add(new Vector2((float)x / width, (float)z / width));
            // All four vertices of a quad carry the same mask and types.
            Coverage.Add(new Vector2(mask, types));
          }
        // Vertices are added as bottom-left 0, bottom-right 1, top-left 2, top-right 3, so
        // triangles 0-2-1 and 1-2-3 split the quad along the 1–2 diagonal.
        Triangles.Add(vertexStart); Triangles.Add(vertexStart + 2); Triangles.Add(vertexStart + 1);
        Triangles.Add(vertexStart + 1); Triangles.Add(vertexStart + 2); Triangles.Add(vertexStart + 3);
      }
  }
}
