// Stand-in for the game's Vine: Vine, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Vine : MonoBehaviour { }
