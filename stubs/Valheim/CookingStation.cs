// Stand-in for the game's CookingStation: CookingStation, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class CookingStation : MonoBehaviour { }

public partial class CookingStation
{
    public List<ItemConversion> m_conversion;
    public object m_fuelItem;
    public float m_maxFuel;
    public string m_name;
    public bool m_requireFire;
    public object m_slots;
    public bool m_useFuel;
}
