// Stand-in for the game's EnvMan: EnvMan, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class EnvMan : MonoBehaviour { }

public partial class EnvMan
{
    public static EnvMan instance;
    public static bool IsNight() {  return default; }
    public long m_dayLengthSec;
}

public partial class EnvMan
{
    public object GetDay(double target = default) {  return default; }
    public string m_debugEnv;
    public float m_debugTime;
    public bool m_debugTimeOfDay;
    public void SkipToMorning() {  }
}
