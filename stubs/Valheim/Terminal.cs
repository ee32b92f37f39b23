// Stand-in for the game's Terminal: Terminal, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Terminal : MonoBehaviour { }

public partial class Terminal
{
    public static object AddString;
    public static object InitTerminal;
    public static object IsCheatsEnabled;
    public static object TryRunCommand;
}
