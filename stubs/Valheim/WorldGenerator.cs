// Stand-in for the game's WorldGenerator: the biomes (rings round the centre), the land's height and the seed, with the
// members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class WorldGenerator { }

public partial class WorldGenerator
{
    public Heightmap.Biome GetBiome(Vector3 position) => Heightmap.FindBiome(position);
    public Heightmap.Biome GetBiome(float x, float z) => Heightmap.FindBiome(new Vector3(x, 0f, z));
    /// <summary>
    /// The land's height, smooth and seeded from the world. Flat at 0 (ten metres above the sea) out to 800 m from the
    /// centre, then gentle land from 1.5 m under to 3.5 m over that; inside the rings of the biomes (away from their edges) the swamp sinks
    /// to pools of the sea between low banks, the mountains rise 30 m, the mistlands break into steep crags and the
    /// ocean lies deep under the sea.
    /// </summary>
    public float GetHeight(float x, float z)
    {
        float d = Mathf.Sqrt(x * x + z * z);
        float land = Mathf.SmoothStep(0f, 1f, (d - 800f) / 200f);
        if (land <= 0f) return 0f;
        int seed = GetSeed();
        float wide = Noise(x / 350f, z / 350f, seed);
        float height = land * (1f + 2.5f * (wide * 0.7f + Noise(x / 120f, z / 120f, seed) * 0.3f));
        height += Inside(d, 2000f, 3000f) * (-12f + 4f * wide);
        height += Inside(d, 3000f, 4000f) * 30f;
        height += Inside(d, 5000f, 6000f) * (20f + 25f * Noise(x / 60f, z / 60f, seed));
        height += Inside(d, 6000f, 7000f) * -70f;
        return height;
    }

    /// <summary>1 well inside the ring from near to far, easing to 0 over its outer 400 m on either side.</summary>
    private static float Inside(float d, float near, float far) =>
        Mathf.SmoothStep(0f, 1f, (d - near) / 400f) * (1f - Mathf.SmoothStep(0f, 1f, (d - far + 400f) / 400f));

    /// <summary>Smooth noise from -1 to 1: the world's seeded values on a unit grid, blended between.</summary>
    private static float Noise(float x, float z, int seed)
    {
        int ix = Mathf.FloorToInt(x), iz = Mathf.FloorToInt(z);
        float fx = x - ix, fz = z - iz;
        float sx = fx * fx * (3f - 2f * fx), sz = fz * fz * (3f - 2f * fz);
        float a = Mathf.Lerp(Lattice(ix, iz, seed), Lattice(ix + 1, iz, seed), sx);
        float b = Mathf.Lerp(Lattice(ix, iz + 1, seed), Lattice(ix + 1, iz + 1, seed), sx);
        return Mathf.Lerp(a, b, sz);
    }

    private static float Lattice(int x, int z, int seed)
    {
        unchecked
        {
            uint h = (uint)(x * 374761393 + z * 668265263 + seed * 1442695041);
            h = (h ^ (h >> 13)) * 1274126177;
            h ^= h >> 16;
            return (h & 0xFFFF) / 32767.5f - 1f;
        }
    }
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
