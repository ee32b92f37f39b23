// Stand-in for the game's CookingStation at work: its slots live in the ZDO ("slot"+i the item's prefab name,
// "slotstatus"+i 0 cooking, 1 done; the cooking seconds under the same "slot"+i as a float),
// its fuel in s_fuel. The routed RPCs add fuel, put a raw item in a free slot and set a slot's look; the owner
// cooks a slot while the station is heated (fuel, or a fire lit beside it) until its conversion's time has
// passed, when the slot holds the cooked item. Use takes the first done item out.
using System;
using UnityEngine;

public partial class CookingStation : Interactable, Hoverable
{
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        m_nview.Register<string, bool>("RPC_AddItem", RPC_AddItem);
        m_nview.Register<int, string>("RPC_SetSlotVisual", RPC_SetSlotVisual);
    }

    private void RPC_AddFuel(long sender)
    {
        if (!m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_fuel, Mathf.Min(m_maxFuel, zdo.GetFloat(ZDOVars.s_fuel, 0f) + 1f));
    }

    private void RPC_AddItem(long sender, string itemName, bool unused)
    {
        if (!m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        for (int i = 0; i < m_slots.Length; i++)
        {
            if (zdo.GetString("slot" + i, "") != "") continue;
            zdo.Set("slot" + i, itemName);
            zdo.Set("slot" + i, 0f);
            zdo.Set("slotstatus" + i, 0);
            m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", i, itemName);
            return;
        }
    }

    private void RPC_SetSlotVisual(long sender, int slot, string itemName)
    {
        if (slot < 0 || slot >= m_slots.Length) return;
        m_slots[slot] = itemName;
    }

    private bool IsFireLit()
    {
        foreach (Collider hit in Physics.OverlapSphere(transform.position, 1.5f, ~0))
        {
            Fireplace fire = hit.GetComponentInParent<Fireplace>();
            if (fire != null && fire.IsBurning()) return true;
        }
        return false;
    }

    private ItemConversion ConversionOf(string itemName) => m_conversion.Find(c => c.m_from != null && c.m_from.gameObject.name == itemName);

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        float fuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);
        bool heated = m_useFuel ? fuel > 0f : !m_requireFire || IsFireLit();
        if (!heated) return;
        bool cooking = false;
        for (int i = 0; i < m_slots.Length; i++)
        {
            string item = zdo.GetString("slot" + i, "");
            if (item == "" || zdo.GetInt("slotstatus" + i, 0) != 0) continue;
            ItemConversion conversion = ConversionOf(item);
            if (conversion == null) continue;
            cooking = true;
            float time = zdo.GetFloat("slot" + i, 0f) + Time.deltaTime;
            zdo.Set("slot" + i, time);
            if (time < conversion.m_cookTime) continue;
            zdo.Set("slot" + i, conversion.m_to.gameObject.name);
            zdo.Set("slotstatus" + i, 1);
            m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", i, conversion.m_to.gameObject.name);
        }
        // Fuel burns while something cooks on it, one unit a cooking time of the first conversion.
        if (cooking && m_useFuel && m_conversion.Count > 0 && m_conversion[0].m_cookTime > 0f)
            zdo.Set(ZDOVars.s_fuel, Mathf.Max(0f, fuel - Time.deltaTime / m_conversion[0].m_cookTime));
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user == null || m_nview == null || !m_nview.IsValid()) return false;
        ZDO zdo = m_nview.GetZDO();
        for (int i = 0; i < m_slots.Length; i++)
        {
            if (zdo.GetInt("slotstatus" + i, 0) == 0) continue;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(zdo.GetString("slot" + i, ""));
            if (prefab == null) continue;
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            if (!user.GetInventory().AddItem(item)) return false;
            m_nview.ClaimOwnership();
            zdo.Set("slot" + i, "");
            zdo.Set("slotstatus" + i, 0);
            m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", i, "");
            return true;
        }
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");
}
