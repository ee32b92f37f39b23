// Stand-in for the game's Fireplace fuel: the fuel is kept in the ZDO. The use key adds one of the fuel item from the
// user's bag, and the fuel item used on the fire adds itself, each through the owner's "RPC_AddFuel", while the fire
// holds less than its most (a fire that cannot be refilled, such as a candle, takes none). The fire burns while it has
// fuel and is not blocked, and then its owner burns one piece each m_secPerFuel seconds.
using UnityEngine;

public partial class Fireplace : Interactable
{
    public ItemDrop m_fuelItem;
    public float m_secPerFuel = 60f;
    public bool m_canTurnOff;
    public bool m_canRefill = true;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register("RPC_AddFuel", RPC_AddFuel);
    }

    public float GetFuel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : 0f;

    public bool IsBurning() => GetFuel() > 0f && !m_blocked;

    private bool TakesFuel() => m_nview != null && m_nview.IsValid() && m_fuelItem != null && m_canRefill && GetFuel() <= m_maxFuel - 1f;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        string fuel = m_fuelItem != null ? m_fuelItem.m_itemData.m_shared.m_name : null;
        if (hold || !TakesFuel() || !user.GetInventory().HaveItem(fuel)) return false;
        user.GetInventory().RemoveItem(fuel, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null || !TakesFuel() || item.m_shared.m_name != m_fuelItem.m_itemData.m_shared.m_name) return false;
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    private void RPC_AddFuel(long sender)
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Min(m_maxFuel, GetFuel() + 1f));
    }

    private void Update() => UpdateFireplace(Time.deltaTime);

    public void UpdateFireplace(float dt)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || !IsBurning()) return;
        m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Max(0f, GetFuel() - dt / m_secPerFuel));
    }
}
