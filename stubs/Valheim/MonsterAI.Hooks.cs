// Stand-in for the game's MonsterAI: the methods the mods hook with Harmony, with the parameter names the patches inject.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class MonsterAI
{
    public bool UpdateAI() => default;
    public void FindClosestConsumableItem(float maxRange) { }
}
