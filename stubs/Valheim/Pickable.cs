// Stand-in for the game's Pickable: a harvestable object. Interacting picks it (its owner drops the
// item and records the picked time in the ZDO); a respawning one is checked every few seconds and
// comes back once its respawn minutes have passed since the picked time it holds.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public float m_respawnTimeMinutes;
    public bool m_defaultPicked;
    public bool m_defaultEnabled = true;
    public GameObject m_hideWhenPicked;
    public GameObject m_spawnCheck;
    private ZNetView m_nview;
    private bool m_picked;
    private long m_pickedTime;

    /// <summary>1 while the pickable is enabled, 0 when its ZDO disabled it.</summary>
    public int GetEnabled => m_nview != null && m_nview.IsValid() ? (m_nview.GetZDO().GetBool(ZDOVars.s_enabled, m_defaultEnabled) ? 1 : 0) : (m_defaultEnabled ? 1 : 0);

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register<bool>("RPC_SetPicked", RPC_SetPicked);
        m_nview.Register("RPC_Pick", RPC_Pick);
        m_picked = m_nview.GetZDO().GetBool(ZDOVars.s_picked, m_defaultPicked);
        m_pickedTime = m_nview.GetZDO().GetLong(ZDOVars.s_pickedTime, 0L);
        m_enabled = GetEnabled;
        SetVisible(!m_picked);
        if (m_respawnTimeMinutes > 0f) InvokeRepeating("UpdateRespawn", 5f, 5f);
    }

    private void Update()
    {
        // Follows the ZDO, which another peer may have changed.
        if (m_nview == null || !m_nview.IsValid()) return;
        bool picked = m_nview.GetZDO().GetBool(ZDOVars.s_picked, m_defaultPicked);
        if (picked != m_picked) { m_picked = picked; SetVisible(!picked); }
    }

    public bool GetPicked() => m_picked;

    public void UpdateRespawn()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (ShouldRespawn()) SetPicked(false);
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (m_nview == null || !m_nview.IsValid() || repeat || m_picked) return false;
        m_pickedLocal = true;
        m_nview.InvokeRPC("RPC_Pick");
        return true;
    }

    private void RPC_Pick(long sender)
    {
        if (!m_nview.IsOwner() || m_picked) return;
        if (m_itemPrefab != null) Drop(m_itemPrefab, 0, m_amount);
        SetPicked(true);
    }

    /// <summary>Spawns a stack of the item next to the pickable; each offset lands a little further up.</summary>
    public void Drop(GameObject prefab, int offset, int stack)
    {
        Vector3 position = transform.position + Vector3.up * (0.5f + 0.2f * offset);
        GameObject drop = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
        drop.GetComponent<ItemDrop>()?.SetStack(stack);
    }

    public void SetPicked(bool picked)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.IsOwner()) RPC_SetPicked(ZDOMan.GetSessionID(), picked);
        else m_nview.InvokeRPC("RPC_SetPicked", picked);
    }

    private void RPC_SetPicked(long sender, bool picked)
    {
        if (!m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        if (picked)
        {
            m_pickedTime = ZNet.instance.GetTime().Ticks;
            zdo.Set(ZDOVars.s_pickedTime, m_pickedTime);
        }
        zdo.Set(ZDOVars.s_picked, picked);
        m_picked = picked;
        SetVisible(!picked);
    }

    private void SetVisible(bool visible)
    {
        if (m_hideWhenPicked != null) m_hideWhenPicked.SetActive(visible);
    }
}
