// Stand-in for the game's Beehive: a hive that holds honey up to its capacity in its biome.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Beehive : MonoBehaviour
{
    public int m_maxHoney = 4;
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public bool CheckBiome() => (Heightmap.FindBiome(transform.position) & m_biome) != 0;
}
