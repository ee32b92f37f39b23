// Stand-in for the game's RandomEvent: one random event with its name, place, spawn delay and length; its clock runs
// in Update, which reports the end once the time is past the length.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class RandomEvent
{
    public float m_duration = 60f;
    public string m_name;
    public Vector3 m_pos;
    public float m_spawnerDelay;
    public float m_time;
    public bool m_enabled = true;
    public bool m_random = true;
    public string m_startMessage = "";
    public string m_endMessage = "";

    public RandomEvent Clone() => (RandomEvent)MemberwiseClone();

    public void OnStart() { }

    public void OnStop() { }

    /// <summary>Runs the event's clock; true once it has run its length.</summary>
    public bool Update(bool server, bool active, bool playerInArea, float dt)
    {
        m_time += dt;
        return m_time > m_duration;
    }
}
