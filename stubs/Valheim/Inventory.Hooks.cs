// Stand-in for the game's Inventory: the methods the mods hook with Harmony, with the parameter names the patches inject.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Inventory
{
    public Vector2i FindEmptySlot(bool topFirst) => new Vector2i(-1, -1);
}
