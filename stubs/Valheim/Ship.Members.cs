// Stand-in for the game's Ship: more of its members, as the mods call them.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Ship
{
    public Speed GetSpeedSetting() => m_speed;
    public GameObject m_mastObject;
    public float m_sailForceFactor;
}
