// Stand-in for the game's BaseAI: the methods the mods hook with Harmony, with the parameter names the patches inject.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class BaseAI
{
    public void Follow(GameObject go, float dt) { }
    public void IdleMovement(float dt) { }
}
