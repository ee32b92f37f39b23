// Stand-in for the game's SmokeRenderer: SmokeRenderer, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class SmokeRenderer : MonoBehaviour { }
