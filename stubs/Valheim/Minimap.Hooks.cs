// Stand-in for the game's Minimap: the methods the mods hook with Harmony, with the parameter names the patches inject.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Minimap
{
    public void Update() { }
    public void OnMapLeftClick() { }
    public void OnMapDblClick() { }
    public void Reset() { }
    public void SetMapData() { }
}
