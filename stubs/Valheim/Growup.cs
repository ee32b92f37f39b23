// Stand-in for the game's Growup: Growup, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Growup : MonoBehaviour { }

public partial class Growup
{
    public GameObject m_grownPrefab;
    public float m_growTime;
}
