// Stand-in for the game's ZInput: more of its members, as the mods call them.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZInput
{
    public static bool GetKeyDown(KeyCode escape) => Input.GetKeyDown(escape);
}
