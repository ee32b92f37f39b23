// Stand-in for the game's LiquidType: LiquidType, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public enum LiquidType { Water, Tar, Lava, All = 10 }
