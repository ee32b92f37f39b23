// Stand-in for the game's Hud: the methods the mods hook with Harmony, with the parameter names the patches inject.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Hud
{
    /// <summary>The crosshair's hover text: what the hovered object says of itself.</summary>
    public void UpdateCrosshair(Player player, float bowDrawPercentage = 0f)
    {
        GameObject hover = player != null ? player.GetHoverObject() : null;
        Hoverable hoverable = hover != null ? hover.GetComponentInParent<Hoverable>() : null;
        m_hoverName.text = hoverable != null ? hoverable.GetHoverText() : "";
    }
}
