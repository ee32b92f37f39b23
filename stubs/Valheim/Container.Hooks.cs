// Stand-in for the game's Container: the methods the mods hook with Harmony, with the parameter names the patches inject.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Container
{
    public void Awake() { }
    public string GetHoverText() => default;
    public string GetHoverName() => default;
    public void AddDefaultItems() { }
}
