// Stand-in for the game's Heightmap as terrain: a flat square of (m_width + 1)² vertices, m_scale metres
// apart, centred on its object. Its paint mask is a base colour where no terrain compiler changed it.
// A vertex is cultivated when its mask's green is above one half.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Heightmap : MonoBehaviour
{
    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    public int m_width = 64;
    public float m_scale = 1f;
    public GameObject m_terrainCompilerPrefab;
    private Texture2D m_paintMask;

    public bool IsDistantLod => false;

    private void Awake()
    {
        s_heightmaps.Add(this);
        TerrainComp.AttachTo(this);
        Regenerate();
    }

    public void OnDestroy() => s_heightmaps.Remove(this);

    public static List<Heightmap> GetAllHeightmaps() => s_heightmaps;

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap map in s_heightmaps)
            if (map != null && map.IsPointInside(point)) return map;
        return null;
    }

    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps)
    {
        foreach (Heightmap map in s_heightmaps)
            if (map != null && map.IsPointInside(point, radius) && !heightmaps.Contains(map)) heightmaps.Add(map);
    }

    private Vector3 Origin => transform.position - new Vector3(m_width * m_scale * 0.5f, 0f, m_width * m_scale * 0.5f);

    public bool IsPointInside(Vector3 point, float radius = 0f)
    {
        float half = m_width * m_scale * 0.5f;
        Vector3 p = transform.position;
        return point.x + radius >= p.x - half && point.x - radius <= p.x + half && point.z + radius >= p.z - half && point.z - radius <= p.z + half;
    }

    public void WorldToVertexMask(Vector3 world, out int x, out int y)
    {
        Vector3 local = world - Origin;
        x = Mathf.FloorToInt(local.x / m_scale);
        y = Mathf.FloorToInt(local.z / m_scale);
    }

    public Vector3 VertexMaskToWorld(int x, int y) => Origin + new Vector3(x * m_scale, 0f, y * m_scale);

    /// <summary>A vertex's height over the flat base: what the zone's terrain compiler changed there.</summary>
    public float GetHeight(int x, int y)
    {
        TerrainComp compiler = TerrainComp.FindTerrainCompiler(transform.position);
        return compiler != null && compiler.GetHeightmap() == this ? compiler.GetHeightDelta(x, y) : 0f;
    }

    internal Color GetBasePaint() => new Color(0f, 0f, 0f, 1f);

    public Texture2D GetPaintMask() => m_paintMask;

    public Color GetPaintMask(int x, int y) => m_paintMask != null && x >= 0 && y >= 0 && x <= m_width && y <= m_width ? m_paintMask.GetPixel(x, y) : GetBasePaint();

    public Color GetPaintMask(Vector3 point)
    {
        WorldToVertexMask(point, out int x, out int y);
        return GetPaintMask(x, y);
    }

    public bool IsCultivated(Vector3 point) => GetPaintMask(point).g > 0.5f;

    /// <summary>Rebuilds the paint mask from the base colour and the terrain compiler's changes.</summary>
    public void Poke(int delayFrames, bool paint) => Regenerate();

    public void Regenerate()
    {
        int size = m_width + 1;
        if (m_paintMask == null || m_paintMask.width != size) m_paintMask = new Texture2D(size, size);
        TerrainComp compiler = TerrainComp.FindTerrainCompiler(transform.position);
        if (compiler != null && compiler.GetHeightmap() != this) compiler = null;
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
                m_paintMask.SetPixel(x, y, compiler != null && compiler.IsModified(x, y, out Color color) ? color : GetBasePaint());
    }

    /// <summary>The zone's terrain compiler; made (owned by this peer) when the zone has none yet.</summary>
    public TerrainComp GetAndCreateTerrainCompiler()
    {
        TerrainComp compiler = TerrainComp.FindTerrainCompiler(transform.position);
        if (compiler != null) return compiler;
        if (m_terrainCompilerPrefab == null) return null;
        GameObject made = UnityEngine.Object.Instantiate(m_terrainCompilerPrefab, transform.position, Quaternion.identity);
        compiler = made.GetComponent<TerrainComp>();
        compiler.Attach(this);
        return compiler;
    }
}
