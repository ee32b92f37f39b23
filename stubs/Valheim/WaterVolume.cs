// Stand-in for the game's WaterVolume: WaterVolume, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class WaterVolume : MonoBehaviour { }
