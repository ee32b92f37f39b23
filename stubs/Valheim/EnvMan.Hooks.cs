// Stand-in for the game's EnvMan: the methods the mods hook with Harmony, with the parameter names the patches inject.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class EnvMan
{
    public void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
}
