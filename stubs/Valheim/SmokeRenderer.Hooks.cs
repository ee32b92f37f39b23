// Stand-in for the game's SmokeRenderer: the methods the mods hook with Harmony, with the parameter names the patches inject.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class SmokeRenderer
{
    /// <summary>Draws the smoke balls at their size (the stand-in draws nothing, it keeps the size it drew with).</summary>
    public void LateUpdate() => m_drawnBallSize = m_smokeBallSize;
}
