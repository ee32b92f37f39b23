// Stand-in for the game's Smelter at work: ore put in waits in a queue, and each m_secPerProduct of the time that
// passed (GetDeltaTime, on the world's clock) turns the first ore into its conversion's product, which drops out
// beside the smelter. It works once a second while it stands.
using System.Collections.Generic;
using UnityEngine;

public partial class Smelter
{
    public float m_secPerProduct = 30f;
    private readonly List<string> m_queue = new List<string>();
    private double m_lastTime;
    private float m_bakeTimer;
    private float m_nextUpdate;

    /// <summary>The smelter takes this ore (by prefab name).</summary>
    public bool IsItemAllowed(string itemName) => GetItemConversion(itemName) != null;

    private ItemConversion GetItemConversion(string itemName) =>
        m_conversion.Find(c => c != null && c.m_from != null && c.m_from.gameObject.name == itemName);

    /// <summary>Stand-in control: puts one ore in, as the ore switch does; refused when the smelter does not take it.</summary>
    public bool QueueOre(string name)
    {
        if (!IsItemAllowed(name)) return false;
        if (m_queue.Count == 0) m_lastTime = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;
        m_queue.Add(name);
        return true;
    }

    public int GetQueueSize() => m_queue.Count;

    /// <summary>The seconds since the smelter last worked.</summary>
    public double GetDeltaTime()
    {
        double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;
        double dt = now - m_lastTime;
        m_lastTime = now;
        return dt < 0.0 ? 0.0 : dt;
    }

    private void Update()
    {
        if (Time.time < m_nextUpdate) return;
        m_nextUpdate = Time.time + 1f;
        ZNetView view = GetComponent<ZNetView>();
        if (view == null || !view.IsValid() || !view.IsOwner()) return;
        UpdateSmelter();
    }

    /// <summary>Smelts what the time passed allows, one product per m_secPerProduct.</summary>
    public void UpdateSmelter()
    {
        double dt = GetDeltaTime();
        if (m_queue.Count == 0) { m_bakeTimer = 0f; return; }
        m_bakeTimer += (float)dt;
        while (m_queue.Count > 0 && m_bakeTimer >= m_secPerProduct)
        {
            m_bakeTimer -= m_secPerProduct;
            ItemConversion conversion = GetItemConversion(m_queue[0]);
            m_queue.RemoveAt(0);
            if (conversion?.m_to != null)
                Object.Instantiate(conversion.m_to.gameObject, transform.position + transform.forward + Vector3.up, Quaternion.identity);
        }
        if (m_queue.Count == 0) m_bakeTimer = 0f;
    }
}
