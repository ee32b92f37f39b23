// Stand-in for the game's RandomEvent: RandomEvent, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class RandomEvent { }

public partial class RandomEvent
{
    public float m_duration;
    public string m_name;
    public Vector3 m_pos;
    public float m_spawnerDelay;
    public float m_time;
}
