// Stand-in for the game's WorldGenerator: WorldGenerator, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class WorldGenerator { }

public partial class WorldGenerator
{
    public Heightmap.Biome GetBiome(Vector3 position) => Heightmap.FindBiome(position);
    public Heightmap.Biome GetBiome(float x, float z) => Heightmap.FindBiome(new Vector3(x, 0f, z));
    /// <summary>The land's height: the stand-in's land is flat, at 0.</summary>
    public float GetHeight(float x, float z) => 0f;
    /// <summary>The world's seed: the stand-in's worlds are seeded from their name.</summary>
    public int GetSeed() => (ZNet.m_worldName ?? "").GetStableHashCode();
    public static WorldGenerator instance;
}

public partial class WorldGenerator
{
    /// <summary>How far the land rises and falls within the radius round the centre, sampled as the game does, and which way it slopes.</summary>
    public void GetTerrainDelta(Vector3 center, float radius, out float delta, out Vector3 slopeDirection)
    {
        float low = float.MaxValue, high = float.MinValue;
        Vector3 lowAt = center, highAt = center;
        for (int i = 0; i < 10; i++)
        {
            Vector2 offset = new Vector2(Mathf.Cos(i * 2.3999632f), Mathf.Sin(i * 2.3999632f)) * radius * ((i + 1) / 10f);
            Vector3 at = center + new Vector3(offset.x, 0f, offset.y);
            float h = GetHeight(at.x, at.z);
            if (h < low) { low = h; lowAt = at; }
            if (h > high) { high = h; highAt = at; }
        }
        delta = high - low;
        slopeDirection = (lowAt - highAt).normalized;
    }
}
