// Stand-in for the game's Beehive making honey: its owner checks it every second; in its biome the
// time since the last check adds up, and each m_secPerUnit seconds of it is one honey more, up to
// m_maxHoney (the level, product time and last check live in the ZDO). Extracting drops the honey.
using System;
using UnityEngine;

public partial class Beehive
{
    public float m_secPerUnit = 20f;
    public GameObject m_honeyItem;
    private static readonly int s_level = "level".GetStableHashCode();
    private static readonly int s_product = "product".GetStableHashCode();
    private static readonly int s_lastTime = "lastTime".GetStableHashCode();

    private void Start()
    {
        if (m_nview != null && m_nview.GetZDO() != null) InvokeRepeating(nameof(UpdateBees), 1f, 1f);
    }

    public int GetHoneyLevel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(s_level, 0) : 0;

    public void UpdateBees()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        DateTime now = ZNet.instance.GetTime();
        long last = zdo.GetLong(s_lastTime, now.Ticks);
        double elapsed = Math.Max(0.0, (now - new DateTime(last)).TotalSeconds);
        zdo.Set(s_lastTime, now.Ticks);
        if (!CheckBiome()) return;
        float product = zdo.GetFloat(s_product, 0f) + (float)elapsed;
        if (product >= m_secPerUnit && m_secPerUnit > 0f)
        {
            IncreseLevel((int)(product / m_secPerUnit));
            product %= m_secPerUnit;
        }
        zdo.Set(s_product, product);
    }

    public void IncreseLevel(int i)
    {
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(s_level, Mathf.Clamp(zdo.GetInt(s_level, 0) + i, 0, m_maxHoney));
    }

    public string GetHoverText() => "$piece_beehive ( " + GetHoneyLevel() + " / " + m_maxHoney + " )";

    /// <summary>The owner drops the honey it holds and empties the hive.</summary>
    public void RPC_Extract(long caller)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        int level = GetHoneyLevel();
        if (level <= 0) return;
        if (m_honeyItem != null)
        {
            GameObject drop = UnityEngine.Object.Instantiate(m_honeyItem, transform.position + Vector3.up, Quaternion.identity);
            drop.GetComponent<ItemDrop>()?.SetStack(level);
        }
        m_nview.GetZDO().Set(s_level, 0);
    }
}
