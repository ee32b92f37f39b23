// Stand-in for the game's SmokeSpawner: SmokeSpawner, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class SmokeSpawner : MonoBehaviour { }

public partial class SmokeSpawner
{
    /// <summary>Something solid sits within the test radius above the spawner.</summary>
    public bool IsBlocked() => Physics.OverlapSphere(transform.position, m_testRadius, LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain")).Count > 0;
    public float m_testRadius = 0.5f;
    public GameObject m_smokePrefab;
    public float m_interval = 0.5f;
    private float m_lastSpawnTime;
    /// <summary>Puffs of smoke let out so far.</summary>
    public int m_spawned;
    private void Update() => Spawn(Time.time);
    /// <summary>A puff of smoke every interval, unless the spawner is blocked.</summary>
    public void Spawn(float time)
    {
        if (time - m_lastSpawnTime < m_interval || IsBlocked()) return;
        m_lastSpawnTime = time;
        m_spawned++;
        if (m_smokePrefab != null) UnityEngine.Object.Instantiate(m_smokePrefab, transform.position, Quaternion.identity);
    }
}
