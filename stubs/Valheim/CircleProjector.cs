// Stand-in for the game's CircleProjector: CircleProjector, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class CircleProjector : MonoBehaviour { }

public partial class CircleProjector
{
    public object m_mask;
    public float m_nrOfSegments;
    public float m_radius;
}
