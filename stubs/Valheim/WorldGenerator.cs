// Stand-in for the game's WorldGenerator: WorldGenerator, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class WorldGenerator { }

public partial class WorldGenerator
{
    public int GetBiome(Vector3 position) {  return default; }
    public float GetHeight(float x, float z) {  return default; }
    public int GetSeed() {  return default; }
    public static WorldGenerator instance;
}

public partial class WorldGenerator
{
    public void GetTerrainDelta(Vector3 pos, object exteriorRadius, out float delta, out Vector3 normal) { delta = default; normal = default; }
}
