// Stand-in for the game's Tameable: the methods the mods hook with Harmony, with the parameter names the patches inject.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Tameable
{
    public string GetHoverText() => default;
    public void DecreaseRemainingTime(float time) { }
}
