// Stand-in for the game's DLCMan: DLCMan, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class DLCMan : MonoBehaviour { }

public partial class DLCMan
{
    public static object instance;
}
