// Stand-in for the game's TerrainComp: a zone's terrain compiler. It is a networked object over one
// heightmap; its owner applies terrain operations to the paint mask (one colour per vertex, with a
// flag for each vertex an operation touched) and to the heights, saves them in its ZDO, and every peer loads them from
// there into the heightmap.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public partial class TerrainComp : MonoBehaviour
{
    private static readonly List<TerrainComp> s_instances = new List<TerrainComp>();
    private static readonly int s_dataKey = "TCData".GetStableHashCode();
    private ZNetView m_nview;
    private Heightmap m_hmap;
    private int m_width;
    private bool[] m_modifiedPaint;
    private Color[] m_paintMask;
    private int m_operations;
    private Vector3 m_lastOpPoint;
    private float m_lastOpRadius;
    private uint m_lastDataRevision = uint.MaxValue;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_instances.Add(this);
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register<ZPackage>("ApplyOperation", RPC_ApplyOperation);
        m_hmap = Heightmap.FindHeightmap(transform.position);
        Initialize();
        CheckLoad();
    }

    public void OnDestroy() => s_instances.Remove(this);

    private void Update() => CheckLoad();

    private void Initialize()
    {
        m_width = m_hmap != null ? m_hmap.m_width : 64;
        int size = (m_width + 1) * (m_width + 1);
        m_modifiedPaint = new bool[size];
        m_paintMask = new Color[size];
        InitializeHeights(size);
    }

    public static TerrainComp FindTerrainCompiler(Vector3 point)
    {
        foreach (TerrainComp compiler in s_instances)
            if (compiler != null && compiler.m_hmap != null && compiler.m_hmap.IsPointInside(point)) return compiler;
        return null;
    }

    internal Heightmap GetHeightmap() => m_hmap;
    /// <summary>A compiler that arrived before its zone's ground takes the ground once it is made.</summary>
    internal static void AttachTo(Heightmap map)
    {
        foreach (TerrainComp compiler in s_instances)
            if (compiler != null && compiler.m_hmap == null && compiler.m_nview != null && compiler.m_nview.GetZDO() != null && map.IsPointInside(compiler.transform.position))
                compiler.Attach(map);
    }
    internal void Attach(Heightmap map) { if (m_hmap == null) { m_hmap = map; Initialize(); m_lastDataRevision = uint.MaxValue; CheckLoad(); } }
    public bool IsOwner() => m_nview != null && m_nview.IsOwner();
    internal bool IsModified(int x, int y, out Color color)
    {
        int index = y * (m_width + 1) + x;
        color = m_paintMask != null && index >= 0 && index < m_paintMask.Length ? m_paintMask[index] : default;
        return m_modifiedPaint != null && index >= 0 && index < m_modifiedPaint.Length && m_modifiedPaint[index];
    }

    /// <summary>Sends the stroke to the compiler's owner.</summary>
    public void ApplyOperation(TerrainOp modifier)
    {
        TerrainOp op = modifier;
        ZPackage pkg = new ZPackage();
        pkg.Write(op.transform.position);
        op.m_settings.m_prefabHash = Utils.GetPrefabName(op.gameObject).GetStableHashCode();
        op.m_settings.Serialize(pkg);
        m_nview.InvokeRPC("ApplyOperation", pkg);
    }

    public void RPC_ApplyOperation(long sender, ZPackage pkg)
    {
        if (!m_nview.IsOwner()) return;
        Vector3 position = pkg.ReadVector3();
        TerrainOp.Settings settings = new TerrainOp.Settings();
        settings.Deserialize(pkg);
        DoOperation(position, settings);
    }

    public void DoOperation(Vector3 pos, TerrainOp.Settings modifier)
    {
        CheckLoad();
        InternalDoOperation(pos, modifier);
        m_operations++;
        m_lastOpPoint = pos;
        m_lastOpRadius = Mathf.Max(modifier.m_paintRadius, Mathf.Max(modifier.m_levelRadius, modifier.m_raiseRadius));
        Save(false);
        m_hmap?.Poke(0, true);
        if (ClutterSystem.instance != null) ClutterSystem.instance.ResetGrass(pos, m_lastOpRadius);
    }

    public void InternalDoOperation(Vector3 pos, TerrainOp.Settings modifier)
    {
        if (modifier.m_level) LevelTerrain(pos, modifier.m_levelRadius, modifier.m_square, modifier.m_levelOffset);
        if (modifier.m_raise && modifier.m_raiseDelta != 0f) RaiseTerrain(pos, modifier.m_raiseRadius, modifier.m_raiseDelta, modifier.m_square);
        if (modifier.m_smooth) SmoothTerrain(pos, modifier.m_smoothRadius, modifier.m_square, modifier.m_smoothPower);
        if (modifier.m_paintCleared) PaintCleared(pos, modifier.m_paintRadius, modifier.m_paintType, modifier.m_paintHeightCheck, modifier);
    }

    /// <summary>Blends each vertex within the radius toward the paint type's colour, by the falloff weight.</summary>
    public void PaintCleared(Vector3 worldPos, float radius, TerrainModifier.PaintType paintType, bool heightCheck, TerrainOp.Settings settings)
    {
        if (m_hmap == null || !(radius > 0f)) return;
        Color target = paintType switch
        {
            TerrainModifier.PaintType.Cultivate => new Color(0f, 1f, 0f, 1f),
            TerrainModifier.PaintType.Dirt => new Color(1f, 0f, 0f, 1f),
            TerrainModifier.PaintType.Paved => new Color(0f, 0f, 1f, 1f),
            _ => new Color(0f, 0f, 0f, 1f),
        };
        Vector3 center = settings.m_halfOffset ? worldPos - new Vector3(0.5f, 0f, 0.5f) : worldPos;
        m_hmap.WorldToVertexMask(center, out int cx, out int cy);
        float scaled = radius / m_hmap.m_scale;
        int reach = Mathf.CeilToInt(scaled);
        // The heightCheck argument is never read here, while the game leaves out vertices whose
        // ground lies above the stroke when it is set.
        for (int y = Math.Max(0, cy - reach); y <= Math.Min(m_width, cy + reach); y++)
            for (int x = Math.Max(0, cx - reach); x <= Math.Min(m_width, cx + reach); x++)
            {
                float distance = Vector2.Distance(new Vector2(x, y), new Vector2(cx, cy)) / scaled;
                if (distance > 1f) continue;
                float weight = Mathf.Pow(1f - Mathf.Clamp01(distance), settings.m_paintExp) * settings.m_paintStrength;
                int index = y * (m_width + 1) + x;
                Color color = m_modifiedPaint[index] ? m_paintMask[index] : m_hmap.GetBasePaint();
                // The paint moves the colour channels and keeps the vertex's alpha.
                float alpha = color.a;
                modifyTerrainValue(weight, 0, target.r);
                modifyTerrainValue(weight, 1, target.g);
                modifyTerrainValue(weight, 2, target.b);
                color.a = alpha;
                m_paintMask[index] = color;
                m_modifiedPaint[index] = true;

                // Moves one channel of the vertex's colour toward the goal by the weight (0..1).
                void modifyTerrainValue(float amount, int channel, float goal)
                {
                    float w = Mathf.Clamp01(amount);
                    if (channel == 0) color.r += (goal - color.r) * w;
                    else if (channel == 1) color.g += (goal - color.g) * w;
                    else color.b += (goal - color.b) * w;
                }
            }
    }

    public void CheckLoad()
    {
        if (m_nview == null || !m_nview.IsValid() || m_nview.GetZDO().DataRevision == m_lastDataRevision) return;
        Load();
    }

    /// <summary>
    /// This reads only the uncompressed layout that this stub's Save writes, not the game's stored
    /// format.
    /// </summary>
    public void Load()
    {
        ZDO zdo = m_nview.GetZDO();
        m_lastDataRevision = zdo.DataRevision;
        byte[] data = zdo.GetByteArray(s_dataKey);
        if (m_modifiedPaint == null) Initialize();
        Array.Clear(m_modifiedPaint, 0, m_modifiedPaint.Length);
        if (data == null) ReadHeights(null);
        if (data != null)
        {
            using BinaryReader reader = new BinaryReader(new MemoryStream(data));
            m_operations = reader.ReadInt32();
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                int index = reader.ReadInt32();
                Color color = new Color(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                if (index < 0 || index >= m_paintMask.Length) continue;
                m_modifiedPaint[index] = true;
                m_paintMask[index] = color;
            }
            ReadHeights(reader);
        }
        m_hmap?.Poke(0, true);
    }

    /// <summary>
    /// This saves uncompressed with a BinaryWriter: the paint comes first and the heights after,
    /// each as a count followed by only the touched vertices with their indices. The game instead
    /// writes a version, the last operation's point and radius, and a flag for every vertex, and
    /// then compresses the whole.
    /// </summary>
    public void Save(bool force)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        using MemoryStream stream = new MemoryStream();
        using (BinaryWriter writer = new BinaryWriter(stream))
        {
            int count = 0;
            foreach (bool modified in m_modifiedPaint) if (modified) count++;
            writer.Write(m_operations);
            writer.Write(count);
            for (int i = 0; i < m_modifiedPaint.Length; i++)
            {
                if (!m_modifiedPaint[i]) continue;
                writer.Write(i);
                Color c = m_paintMask[i];
                writer.Write(c.r); writer.Write(c.g); writer.Write(c.b); writer.Write(c.a);
            }
            WriteHeights(writer);
        }
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(s_dataKey, stream.ToArray());
        m_lastDataRevision = zdo.DataRevision;
    }
}
