// Stand-in for the game's TerrainComp heights: per vertex a flag for a changed height, the level delta
// (levelling and raising) and the smooth delta, added to the heightmap's base height; saved with the paint.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public partial class TerrainComp
{
    private bool[] m_modifiedHeight;
    private float[] m_levelDelta;
    private float[] m_smoothDelta;

    private void InitializeHeights(int size)
    {
        m_modifiedHeight = new bool[size];
        m_levelDelta = new float[size];
        m_smoothDelta = new float[size];
    }

    /// <summary>The height a vertex has over the base ground by the operations (0 where none changed it).</summary>
    internal float GetHeightDelta(int x, int y)
    {
        int index = y * (m_width + 1) + x;
        if (m_modifiedHeight == null || x < 0 || y < 0 || x > m_width || y > m_width || !m_modifiedHeight[index]) return 0f;
        return m_levelDelta[index] + m_smoothDelta[index];
    }

    /// <summary>Each vertex within the radius is set to the stroke's height (plus the level offset).</summary>
    private void LevelTerrain(Vector3 worldPos, float radius, bool square, float offset)
    {
        float target = worldPos.y + offset - m_hmap.transform.position.y;
        ForVertices(worldPos, radius, square, (index, weight) =>
        {
            m_levelDelta[index] = target;
            m_smoothDelta[index] = 0f;
            m_modifiedHeight[index] = true;
        });
    }

    /// <summary>Each vertex within the radius is raised by the delta.</summary>
    private void RaiseTerrain(Vector3 worldPos, float radius, float delta, bool square)
    {
        ForVertices(worldPos, radius, square, (index, weight) =>
        {
            // The delta is added without limit here, while the game clamps terrain deltas to about
            // eight metres either side of the base height.
            m_levelDelta[index] += delta;
            m_modifiedHeight[index] = true;
        });
    }

    /// <summary>Each vertex within the radius moves toward the mean height of its neighbours, by the falloff weight to the power.</summary>
    public void SmoothTerrain(Vector3 worldPos, float radius, bool square, float power)
    {
        if (m_hmap == null || !(radius > 0f)) return;
        m_hmap.WorldToVertex(worldPos, out int cx, out int cy);
        float scaled = radius / m_hmap.m_scale;
        int reach = Mathf.CeilToInt(scaled);
        List<(int index, float change)> changes = new List<(int, float)>();
        for (int y = Math.Max(0, cy - reach); y <= Math.Min(m_width, cy + reach); y++)
            for (int x = Math.Max(0, cx - reach); x <= Math.Min(m_width, cx + reach); x++)
            {
                float distance = Vector2.Distance(new Vector2(x, y), new Vector2(cx, cy)) / scaled;
                if (distance > 1f) continue;
                float sum = 0f;
                int n = 0;
                for (int ny = Math.Max(0, y - 1); ny <= Math.Min(m_width, y + 1); ny++)
                    for (int nx = Math.Max(0, x - 1); nx <= Math.Min(m_width, x + 1); nx++) { sum += GetHeightDelta(nx, ny); n++; }
                float weight = Mathf.Pow(1f - Mathf.Clamp01(distance), Mathf.Max(power, 0.01f));
                changes.Add((y * (m_width + 1) + x, (sum / n - GetHeightDelta(x, y)) * weight));
            }
        foreach ((int index, float change) in changes)
        {
            if (change == 0f && !m_modifiedHeight[index]) continue;
            m_smoothDelta[index] += change;
            m_modifiedHeight[index] = true;
        }
    }

    private void ForVertices(Vector3 worldPos, float radius, bool square, Action<int, float> change)
    {
        if (m_hmap == null || !(radius > 0f)) return;
        m_hmap.WorldToVertex(worldPos, out int cx, out int cy);
        float scaled = radius / m_hmap.m_scale;
        int reach = Mathf.CeilToInt(scaled);
        for (int y = Math.Max(0, cy - reach); y <= Math.Min(m_width, cy + reach); y++)
            for (int x = Math.Max(0, cx - reach); x <= Math.Min(m_width, cx + reach); x++)
            {
                float distance = (square ? Mathf.Max(Mathf.Abs(x - cx), Mathf.Abs(y - cy)) : new Vector2(x - cx, y - cy).magnitude) / scaled;
                if (distance > 1f) continue;
                change(y * (m_width + 1) + x, 1f - distance);
            }
    }

    private void WriteHeights(BinaryWriter writer)
    {
        int count = 0;
        foreach (bool modified in m_modifiedHeight) if (modified) count++;
        writer.Write(count);
        for (int i = 0; i < m_modifiedHeight.Length; i++)
        {
            if (!m_modifiedHeight[i]) continue;
            writer.Write(i);
            writer.Write(m_levelDelta[i]);
            writer.Write(m_smoothDelta[i]);
        }
    }

    private void ReadHeights(BinaryReader reader)
    {
        Array.Clear(m_modifiedHeight, 0, m_modifiedHeight.Length);
        Array.Clear(m_levelDelta, 0, m_levelDelta.Length);
        Array.Clear(m_smoothDelta, 0, m_smoothDelta.Length);
        if (reader == null || reader.BaseStream.Position >= reader.BaseStream.Length) return;
        int count = reader.ReadInt32();
        for (int i = 0; i < count; i++)
        {
            int index = reader.ReadInt32();
            float level = reader.ReadSingle(), smooth = reader.ReadSingle();
            if (index < 0 || index >= m_modifiedHeight.Length) continue;
            m_modifiedHeight[index] = true;
            m_levelDelta[index] = level;
            m_smoothDelta[index] = smooth;
        }
    }
}
