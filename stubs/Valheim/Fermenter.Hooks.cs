// Stand-in for the game's Fermenter: the methods the mods hook with Harmony, with the parameter names the patches inject.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Fermenter
{
    public string GetHoverText() => default;
}
