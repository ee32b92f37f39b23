// Stand-in for the game's Destructible: Destructible, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Destructible : MonoBehaviour { }

public partial class Destructible
{
    public void Damage(HitData p0) {  }
    public HitData.DamageModifiers m_damages;
    public GameObject m_spawnWhenDestroyed;
}
