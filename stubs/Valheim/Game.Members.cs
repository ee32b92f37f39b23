// Stand-in for the game's Game: more of its members, as the mods call them.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Game
{
    public bool IsShuttingDown() {  return default; }
    public static float m_durabilityRate = 1f;
    public static float m_moveStaminaRate;
    public static float m_saveInterval = 1800f;
}
