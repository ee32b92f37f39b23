// Stand-in for the game's ZNetScene: the methods the mods hook with Harmony, with the parameter names the patches inject.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZNetScene
{
    public void RemoveObjects() { }
}
