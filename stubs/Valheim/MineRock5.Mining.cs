// Stand-in for the game's MineRock5 being mined: pickaxe damage wears its health down, and once it is gone the rock
// drops a roll of its drop table where it stood and goes away.
using UnityEngine;

public partial class MineRock5
{
    public float m_health = 100f;

    public void Damage(HitData hit)
    {
        if (m_health <= 0f) return;
        m_health -= hit.m_damage.m_pickaxe;
        if (m_health > 0f) return;
        if (m_dropItems != null)
            foreach (GameObject item in m_dropItems.GetDropList()) Object.Instantiate(item, transform.position + Vector3.up, Quaternion.identity);
        if (ZNetScene.instance != null && GetComponent<ZNetView>() != null) ZNetScene.instance.Destroy(gameObject);
        else Object.Destroy(gameObject);
    }
}
