// Stand-in for the game's MusicMan: MusicMan, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class MusicMan : MonoBehaviour { }

public partial class MusicMan
{
    public static object instance;
}
