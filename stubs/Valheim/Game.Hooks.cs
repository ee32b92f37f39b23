// Stand-in for the game's Game: the methods the mods hook with Harmony, with the parameter names the patches inject.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Game
{
    public void Start() => UpdateWorldRates();
    /// <summary>The world's rates (the stand-in's world has no modifiers, so each is 1).</summary>
    public void UpdateWorldRates() { m_durabilityRate = 1f; }
}
