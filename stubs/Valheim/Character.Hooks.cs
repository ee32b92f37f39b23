// Stand-in for the game's Character: the methods the mods hook with Harmony, with the parameter names the patches inject.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Character
{
    public void SetupMaxHealth() { }
    public void RPC_Damage(HitData hit) { }
    public bool AddStaggerDamage() => default;
    public string GetHoverText() => default;
}
