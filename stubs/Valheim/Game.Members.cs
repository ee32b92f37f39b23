// Stand-in for the game's Game: more of its members, as the mods call them, and its world save every m_saveInterval
// seconds on a server or host.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Game
{
    public bool IsShuttingDown() {  return default; }
    public static float m_durabilityRate = 1f;
    public static float m_moveStaminaRate;
    public static float m_saveInterval = 1800f;
    private float m_saveTimer;

    private void UpdateSaving(float dt)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        m_saveTimer += dt;
        if (m_saveTimer < m_saveInterval) return;
        m_saveTimer = 0f;
        ZNet.instance.SaveWorldAndPlayerProfiles();
    }
}
