// Stand-in for the game's Tutorial: Tutorial, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Tutorial : MonoBehaviour { }

public partial class Tutorial
{
    public static object instance;
}
