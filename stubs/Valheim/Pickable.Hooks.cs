// Stand-in for the game's Pickable: the methods the mods hook with Harmony, with the parameter names the patches inject.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Pickable
{
    /// <summary>The name and the pick prompt; nothing once picked.</summary>
    public string GetHoverText() => m_picked ? "" : Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup");
    /// <summary>Picked long enough ago: the respawn minutes have passed since the picked time.</summary>
    public bool ShouldRespawn()
    {
        if (!m_picked || !(m_respawnTimeMinutes > 0f)) return false;
        return (ZNet.instance.GetTime() - new DateTime(m_pickedTime)).TotalMinutes > m_respawnTimeMinutes;
    }
}
