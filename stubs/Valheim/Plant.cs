// Stand-in for the game's Plant: a sapling. Its owner checks its health every few seconds (the biome,
// cultivated ground when it needs it) and, once the grow time has passed since it was planted, grows
// it: the grown prefab takes its place and the sapling is destroyed.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Plant : MonoBehaviour
{
    public enum Status { Healthy, NoSun, NotCultivated, WrongBiome, NoSpace, TooHot, TooCold }

    public string m_name = "";
    public float m_growTime = 10f;
    public float m_growTimeMax = 10f;
    public GameObject[] m_grownPrefabs = Array.Empty<GameObject>();
    public bool m_needCultivatedGround;
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    private ZNetView m_nview;
    private float m_spawnTime;
    private Status m_status;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_spawnTime = Time.time;
        if (m_nview == null || m_nview.GetZDO() == null) return;
        if (m_nview.IsOwner() && m_nview.GetZDO().GetLong(ZDOVars.s_plantTime, 0L) == 0L)
            m_nview.GetZDO().Set(ZDOVars.s_plantTime, ZNet.instance.GetTime().Ticks);
        InvokeRepeating("SUpdate", 10f, 10f);
    }

    public double TimeSincePlanted()
    {
        DateTime planted = new DateTime(m_nview.GetZDO().GetLong(ZDOVars.s_plantTime, ZNet.instance.GetTime().Ticks));
        return (ZNet.instance.GetTime() - planted).TotalSeconds;
    }

    /// <summary>Between the least and most grow time, the same on every peer for one plant.</summary>
    public float GetGrowTime()
    {
        System.Random random = new System.Random((int)(m_nview.GetZDO().m_uid.ID * 31 + m_nview.GetZDO().m_uid.UserID));
        return Mathf.Lerp(m_growTime, m_growTimeMax, (float)random.NextDouble());
    }

    public Status GetStatus() => m_status;

    public void UpdateHealth(double timeSincePlanted)
    {
        Vector3 position = transform.position;
        Heightmap map = Heightmap.FindHeightmap(position);
        if ((Heightmap.FindBiome(position) & m_biome) == 0) m_status = Status.WrongBiome;
        else if (m_needCultivatedGround && (map == null || !map.IsCultivated(position))) m_status = Status.NotCultivated;
        else m_status = Status.Healthy;
    }

    private void SUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        double time = TimeSincePlanted();
        UpdateHealth(time);
        if (time > GetGrowTime()) Grow();
    }

    /// <summary>Puts a grown prefab in the sapling's place and destroys the sapling; nothing grows from an unhealthy one.</summary>
    public GameObject Grow()
    {
        if (m_status != Status.Healthy || m_grownPrefabs.Length == 0) return null;
        GameObject prefab = m_grownPrefabs[new System.Random((int)m_nview.GetZDO().m_uid.ID).Next(m_grownPrefabs.Length)];
        GameObject grown = UnityEngine.Object.Instantiate(prefab, transform.position, transform.rotation);
        m_nview.Destroy();
        return grown;
    }
}
