// Stand-in for the game's Minimap: the methods the mods hook with Harmony, with the parameter names the patches inject.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Minimap
{
    /// <summary>Each frame the land round the local player is explored, and the location, ping and shout pins follow.</summary>
    public void Update()
    {
        if (Player.m_localPlayer != null) Explore(Player.m_localPlayer.transform.position, m_exploreRadius);
        UpdateLocationPins(Time.deltaTime);
        UpdatePingPins();
        UpdateShoutPins();
    }
    public void OnMapLeftClick() { }
    public void OnMapDblClick() { }
    public void Reset() { }
    public void SetMapData() { }
}
