// Stand-in for the game's Console: more of its members, as the mods call them.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Console
{
    public void Print(string text) => AddString(text);
}
