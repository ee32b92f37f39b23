// Stand-in for the game's network time: one clock for every peer (the stand-in's peers share this
// machine's clock), and whether the world failed to load.
using System;
using UnityEngine;

public partial class ZNet : MonoBehaviour
{
    public static bool m_loadError;

    public DateTime GetTime() => DateTime.UtcNow;
    /// <summary>How far SetNetTime moved the world's clock from this machine's.</summary>
    private double m_timeOffset;
    public double GetTimeSeconds() => (DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds + m_timeOffset;
}
