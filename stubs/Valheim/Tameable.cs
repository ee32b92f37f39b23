// Stand-in for the game's Tameable: Tameable, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Tameable : MonoBehaviour { }

public partial class Tameable
{
    public string GetHoverName() {  return default; }
    public bool IsHungry() {  return default; }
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
    public void Command(Player player, bool p1) {  }
}

public partial class Tameable
{
    public EffectList m_tamedEffect;
}
