// Stand-in for the game's CircleProjector: CircleProjector, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class CircleProjector : MonoBehaviour { }

public partial class CircleProjector
{
    public LayerMask m_mask;
    public int m_nrOfSegments = 20;
    public float m_radius;
}
