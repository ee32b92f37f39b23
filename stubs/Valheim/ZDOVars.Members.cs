// Stand-in for the game's ZDOVars: more of its members, as the mods call them.
using System;
using System.Collections.Generic;
using UnityEngine;

public static partial class ZDOVars
{
    public static string s_cheatedQueued;
    public static string s_content;
    public static string s_follow;
    public static string s_fuel;
    public static string s_haveSaddleHash;
    public static string s_health;
    public static string s_lovePoints;
    public static string s_patrol;
    public static string s_patrolPoint;
    public static string s_pregnant;
    public static string s_startTime;
    public static string s_state;
    public static object s_tag;
    public static int s_tameLastFeeding;
    public static string s_tameTimeLeft;
}
