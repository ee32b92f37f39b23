// Stand-in for the game's CraftingStation fire: a station that crafts only over a fire (a cauldron) has its fire while a
// fireplace with fuel burns within 1.5 m of it.
using UnityEngine;

public partial class CraftingStation
{
    private bool m_haveFire;

    private void Update()
    {
        if (!m_craftRequireFire) return;
        m_haveFire = false;
        foreach (Collider hit in Physics.OverlapSphere(transform.position, 1.5f, ~0))
        {
            Fireplace fire = hit.GetComponentInParent<Fireplace>();
            ZNetView view = fire != null ? fire.GetComponent<ZNetView>() : null;
            if (view != null && view.IsValid() && view.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) > 0f) m_haveFire = true;
        }
    }
}
