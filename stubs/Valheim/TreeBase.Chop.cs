// Stand-in for the game's TreeBase under the axe: its health (m_health, then what the ZDO keeps) falls by each blow's
// chop damage, and with none left the tree is destroyed.
using UnityEngine;

public partial class TreeBase : IDestructible
{
    public float m_health = 100f;

    public void Damage(HitData hit)
    {
        ZNetView view = GetComponent<ZNetView>();
        if (view == null || !view.IsValid() || hit == null) return;
        float health = view.GetZDO().GetFloat(ZDOVars.s_health, m_health) - hit.m_damage.m_chop;
        view.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f) ZNetScene.instance.Destroy(gameObject);
    }
}
