// Stand-in for the game's WorldGenerator: WorldGenerator, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class WorldGenerator { }

public partial class WorldGenerator
{
    public Heightmap.Biome GetBiome(Vector3 position) => Heightmap.FindBiome(position);
    public Heightmap.Biome GetBiome(float x, float z) => Heightmap.FindBiome(new Vector3(x, 0f, z));
    public float GetHeight(float x, float z) {  return default; }
    public int GetSeed() {  return default; }
    public static WorldGenerator instance;
}

public partial class WorldGenerator
{
    public void GetTerrainDelta(Vector3 center, float radius, out float delta, out Vector3 slopeDirection) { delta = 0f; slopeDirection = Vector3.zero; }
}
