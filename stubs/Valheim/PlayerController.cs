// Stand-in for the game's PlayerController: PlayerController, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class PlayerController : MonoBehaviour { }

public partial class PlayerController
{
    public static bool HasInputDelay;
}
