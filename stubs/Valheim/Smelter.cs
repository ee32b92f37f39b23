// Stand-in for the game's Smelter: Smelter, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Smelter : MonoBehaviour { }

public partial class Smelter
{
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}
