// Stand-in for the game's RandEventSystem: the random events a world knows (m_events), the one running now, started
// by name at a spot, its timer run on the server each frame (the event's own Update), and its end when the timer runs
// out or when it is reset.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    public List<RandomEvent> m_events = new List<RandomEvent>();
    private RandomEvent m_randomEvent;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public bool HaveEvent(string name) => GetEvent(name) != null;

    private RandomEvent GetEvent(string name) => m_events.Find(e => e != null && e.m_name == name);

    public RandomEvent GetCurrentRandomEvent() => m_randomEvent;

    /// <summary>The event this machine's player is in; the stand-in has one event for the whole world.</summary>
    public RandomEvent GetActiveEvent() => m_randomEvent;

    public void SetRandomEventByName(string name, Vector3 pos)
    {
        RandomEvent known = GetEvent(name);
        if (known == null) return;
        RandomEvent ev = known.Clone();
        ev.m_pos = pos;
        SetRandomEvent(ev, pos);
    }

    public void ResetRandomEvent()
    {
        if (m_randomEvent != null) SetRandomEvent(null, Vector3.zero);
    }

    private void SetRandomEvent(RandomEvent ev, Vector3 pos)
    {
        if (m_randomEvent != null) m_randomEvent.OnStop();
        m_randomEvent = ev;
        if (ev == null) return;
        ev.m_pos = pos;
        ev.m_time = 0f;
        ev.OnStart();
        Debug.Log("Random event " + ev.m_name + " at " + pos);
    }

    private void FixedUpdate()
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || m_randomEvent == null) return;
        if (m_randomEvent.Update(true, true, true, Time.deltaTime)) SetRandomEvent(null, Vector3.zero);
    }
}
