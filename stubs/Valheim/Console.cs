// Stand-in for the game's Console: the in-game console, a Terminal; it is never shown here.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Console : Terminal
{
    public static Console instance;
    private bool m_visible;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;
}
