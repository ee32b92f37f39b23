// Stand-in for the game's Tameable: Tameable, with the members the mods call; hunger from the last feeding in its ZDO.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Tameable : MonoBehaviour { }

public partial class Tameable
{
    public string GetHoverName() => m_character != null ? m_character.GetHoverName() : "";
    /// <summary>Hungry when its last feeding (kept in its ZDO) is further back than it stays fed, or it was never fed.</summary>
    public bool IsHungry()
    {
        long fed = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_tameLastFeeding, 0L) : 0L;
        return fed == 0L || (ZNet.instance.GetTime() - new DateTime(fed)).TotalSeconds > m_fedDuration;
    }
    public bool IsTamed() => m_character != null && m_character.IsTamed();
    public float m_dropItemVel;
    public Vector3 m_dropSaddleOffset;
    public double m_fedDuration;
    public Sadle m_saddle;
    public ItemDrop m_saddleItem;
    public float m_tamingTime;
}

public partial class Tameable
{
    public void Command(Player player, bool p1)
    {
        // A tame following anyone is told to stay; one that stays is told to follow this player.
        MonsterAI ai = GetComponent<MonsterAI>();
        if (ai == null || m_nview == null || !m_nview.IsValid()) return;
        bool follow = ai.GetFollowTarget() == null;
        ai.SetFollowTarget(follow ? player.gameObject : null);
        m_nview.GetZDO().Set(ZDOVars.s_follow, follow ? player.GetPlayerName() : "");
        if (p1) player.Message(MessageHud.MessageType.Center, GetHoverName() + (follow ? " $hud_tamefollow" : " $hud_tamestay"));
    }
}

public partial class Tameable
{
    public EffectList m_tamedEffect;
}
