// Stand-in for the game's TerrainComp: the methods the mods hook with Harmony, with the parameter names the patches inject.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class TerrainComp
{
}
