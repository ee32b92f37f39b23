// Stand-in for the game's Fermenter: Fermenter, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Fermenter : MonoBehaviour { }

public partial class Fermenter
{
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public double m_fermentationDuration;
    public string m_name;
}
