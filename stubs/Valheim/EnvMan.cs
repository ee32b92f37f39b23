// Stand-in for the game's EnvMan: the day's length, the day on the network clock, and night by the day's fraction (EnvMan.Day.cs).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class EnvMan : MonoBehaviour { }

public partial class EnvMan
{
    public static EnvMan instance;
    /// <summary>Night: the day's fraction is before the morning (a quarter into the day) or after the evening (three quarters).</summary>
    public static bool IsNight()
    {
        if (instance == null) return false;
        float fraction = instance.GetDayFraction();
        return fraction < 0.25f || fraction > 0.75f;
    }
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
