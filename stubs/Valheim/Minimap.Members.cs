// Stand-in for the game's Minimap: more of its members, as the mods call them.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Minimap
{
    /// <summary>The large map is up.</summary>
    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;
    public Minimap.MapMode m_mode;
    public RectTransform m_pinNameRootLarge;
    public UnityEngine.UI.Image m_selectedIcon0;
    public UnityEngine.UI.Image m_selectedIcon1;
    public UnityEngine.UI.Image m_selectedIcon2;
    public UnityEngine.UI.Image m_selectedIcon3;
    public UnityEngine.UI.Image m_selectedIcon4;
    public UnityEngine.UI.Image m_selectedIconBoss;
    public UnityEngine.UI.Image m_selectedIconDeath;
    public enum MapMode { None, Small, Large }
}

public partial class Minimap
{
    public partial class PinData
    {
        public RectTransform m_uiElement;
        public float m_worldSize;
    }
}
