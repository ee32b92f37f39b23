// Stand-in for the game's CookingStation: CookingStation, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class CookingStation : MonoBehaviour { }

public partial class CookingStation
{
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ItemDrop m_fuelItem;
    public float m_maxFuel;
    public string m_name;
    public bool m_requireFire;
    public string[] m_slots = new string[0];
    public bool m_useFuel;
}
