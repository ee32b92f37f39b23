// Stand-in for the game's ZSFX: ZSFX, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZSFX : MonoBehaviour { }
