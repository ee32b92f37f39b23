// Stand-in for the game's MonsterAI: the methods the mods hook with Harmony, with the parameter names the patches inject.
// Each frame on the machine that owns the creature, UpdateAI drops a dead target, picks its weapon for a living one and
// walks to it, else follows what it follows, else idles.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class MonsterAI
{
    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_character == null || m_character.IsDead()) return;
        UpdateAI(Time.deltaTime);
    }

    public bool UpdateAI(float dt)
    {
        if (m_targetCreature != null && m_targetCreature.IsDead()) m_targetCreature = null;
        if (m_targetCreature != null)
        {
            (m_character as Humanoid)?.EquipBestWeapon(m_targetCreature, null);
            m_lastKnownTargetPos = m_targetCreature.transform.position;
            m_beenAtLastPos = MoveTo(dt, m_lastKnownTargetPos, 1.5f, true);
        }
        else if (m_follow != null) Follow(m_follow, dt);
        else IdleMovement(dt);
        return true;
    }

    /// <summary>The nearest dropped item the creature eats, within the range.</summary>
    public ItemDrop FindClosestConsumableItem(float maxRange)
    {
        ItemDrop best = null;
        float bestDistance = maxRange;
        foreach (ItemDrop drop in UnityEngine.Object.FindObjectsOfType<ItemDrop>())
        {
            if (!m_consumeItems.Exists(food => food != null && food.m_itemData.m_shared.m_name == drop.m_itemData.m_shared.m_name)) continue;
            float distance = Vector3.Distance(drop.transform.position, transform.position);
            if (distance <= bestDistance) { best = drop; bestDistance = distance; }
        }
        return best;
    }
}
