// Stand-in for the game's SpawnSystem spawning: every second it looks at its spawn entries; an entry whose global key
// the world has, whose wait is over and that has fewer than its most alive around the local player spawns one at a
// point of its biome, its spawn distance away. The creature's level starts at the entry's least and goes up one for
// each roll under its level-up chance, up to its most.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class SpawnSystem
{
    public partial class SpawnData
    {
        public GameObject m_prefab;
        public Heightmap.Biome m_biome = (Heightmap.Biome)(-1);
        public string m_requiredGlobalKey = "";
        public int m_maxSpawned = 1;
        public float m_spawnInterval = 10f;
        public float m_spawnDistance = 10f;
        public int m_minLevel = 1;
        public int m_maxLevel = 3;
        public float m_levelUpChance = 10f;
    }

    public List<SpawnData> m_spawners = new List<SpawnData>();
    private readonly Dictionary<SpawnData, float> m_lastSpawn = new Dictionary<SpawnData, float>();
    private float m_nextLook;

    private void Update()
    {
        if (Time.time < m_nextLook || ZNet.instance == null || m_nospawn) return;
        m_nextLook = Time.time + 1f;
        UpdateSpawnList(m_spawners, ZNet.instance.GetTime(), false);
    }

    private void UpdateSpawnList(List<SpawnData> spawners, DateTime currentTime, bool eventSpawners)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        foreach (SpawnData critter in spawners)
        {
            if (critter.m_prefab == null || m_lastSpawn.TryGetValue(critter, out float last) && Time.time - last < critter.m_spawnInterval) continue;
            if (!string.IsNullOrEmpty(critter.m_requiredGlobalKey) && (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(critter.m_requiredGlobalKey))) continue;
            if (GetNrOfInstances(critter.m_prefab, player.transform.position, critter.m_spawnDistance * 2f, false, false) >= critter.m_maxSpawned) continue;
            Vector3 point = player.transform.position + Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * new Vector3(0f, 0f, critter.m_spawnDistance);
            if ((Heightmap.FindBiome(point) & critter.m_biome) == 0) continue;
            m_lastSpawn[critter] = Time.time;
            Spawn(critter, point, eventSpawners);
        }
    }

    private void Spawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner)
    {
        GameObject made = UnityEngine.Object.Instantiate(critter.m_prefab, spawnPoint, Quaternion.identity);
        int level = critter.m_minLevel;
        while (level < critter.m_maxLevel && UnityEngine.Random.Range(0f, 100f) <= critter.m_levelUpChance) level++;
        Character body = made.GetComponent<Character>();
        if (body != null && level > 1) body.SetLevel(level);
    }
}
