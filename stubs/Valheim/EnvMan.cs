// Stand-in for the game's EnvMan: EnvMan, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class EnvMan : MonoBehaviour { }

public partial class EnvMan
{
    public static EnvMan instance;
    public static bool IsNight() {  return default; }
    public long m_dayLengthSec = 1200;
}

public partial class EnvMan
{
    public int GetDay(double time) => (int)Math.Floor(time / Math.Max(1L, m_dayLengthSec));
    public int GetDay() => GetDay(ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0);
    public string m_debugEnv;
    public float m_debugTime;
    public bool m_debugTimeOfDay;
    /// <summary>The network clock moves on to the next morning.</summary>
    public void SkipToMorning()
    {
        if (ZNet.instance == null) return;
        double now = ZNet.instance.GetTimeSeconds();
        ZNet.instance.SetNetTime(GetMorningStartSec(GetDay(now - GetMorningStartSec(0)) + 1));
    }
}
