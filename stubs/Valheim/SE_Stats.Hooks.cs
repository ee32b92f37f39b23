// Stand-in for the game's SE_Stats: the methods the mods hook with Harmony, with the parameter names the patches inject.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class SE_Stats
{
    public void ModifySpeed() { }
    public void ModifyStaminaRegen() { }
    public void ModifyRunStaminaDrain() { }
}
