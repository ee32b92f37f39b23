// Stand-in for the game's Minimap: more of its members, as the mods call them.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Minimap
{
    public Minimap.PinData AddPin(Vector3 position, object type, string p2, bool p3, bool p4, long p5 = default, object p6 = default) {  return default; }
    public void ExploreAll() {  }
    public static bool IsOpen() {  return default; }
    public object m_mode;
    public object m_pinNameRootLarge;
    public object m_selectedIcon0;
    public object m_selectedIcon1;
    public object m_selectedIcon2;
    public object m_selectedIcon3;
    public object m_selectedIcon4;
    public object m_selectedIconBoss;
    public object m_selectedIconDeath;
    public static object MapMode;
    public void RemovePin(object pin) {  }
    public static object Reset;
    public static object SetMapData;
}

public partial class Minimap
{
    public partial class PinData
    {
        public object m_uiElement;
        public float m_worldSize;
    }
}
