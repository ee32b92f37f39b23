// Stand-in for the game's network time: the server's world clock, which starts at midday of the world's first day
// (or goes on from the time in the world's save, ZNet.Save.cs) and runs with this machine's clock; the server sends
// it to each peer as it joins and every second after, and a client takes it (its own clock starts where a world's does
// till then). GetTime is that clock as a date. Also whether the world failed to load.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZNet : MonoBehaviour
{
    public static bool m_loadError;

    public DateTime GetTime() => new DateTime((long)(GetTimeSeconds() * TimeSpan.TicksPerSecond));
    /// <summary>How far SetNetTime moved the world's clock from this machine's.</summary>
    private double m_timeOffset;
    public double GetTimeSeconds() => (DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds + m_timeOffset;
    private float m_timeSentAt;

    /// <summary>The world's clock starts at midday of its first day.</summary>
    private void StartClock() => SetNetTime((EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1200) * 1.5);

    /// <summary>Server: the clock to one peer, or to every ready peer once a second.</summary>
    private void SendNetTime(ZNetPeer peer = null)
    {
        if (peer == null && Time.time < m_timeSentAt + 1f) return;
        if (peer == null) m_timeSentAt = Time.time;
        foreach (ZNetPeer to in peer != null ? new List<ZNetPeer> { peer } : GetPeers()) to.m_rpc.Invoke("NetTime", GetTimeSeconds());
    }

    private void RPC_NetTime(ZRpc rpc, double time) { if (!IsServer()) SetNetTime(time); }
}
