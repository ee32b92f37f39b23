// Stand-in for the game's StationExtension: StationExtension, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class StationExtension : MonoBehaviour { }

public partial class StationExtension
{
    public float m_maxStationDistance;
}
