// Stand-in for the game's ZInput: the methods the mods hook with Harmony, with the parameter names the patches inject.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZInput
{
    /// <summary>The mouse wheel's turn this frame.</summary>
    public static float Internal_GetMouseScrollWheel() => Input.mouseScrollDelta.y;
}
