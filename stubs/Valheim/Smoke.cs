// Stand-in for the game's Smoke: Smoke, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Smoke : MonoBehaviour { }

public partial class Smoke
{
}
