// Stand-in for the game's DLCMan: DLCMan, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class DLCMan : MonoBehaviour { }

public partial class DLCMan
{
    public static DLCMan instance;
}

public partial class DLCMan
{
    public bool IsDLCInstalled(string dlc) {  return default; }
}
