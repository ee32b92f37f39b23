// Stand-in for the game's Plant: more of its members, as the mods call them.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Plant
{
    public float m_growRadius;
    public float m_growRadiusVines;
}
