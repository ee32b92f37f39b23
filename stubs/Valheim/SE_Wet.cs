// Stand-in for the game's SE_Wet: SE_Wet, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class SE_Wet : SE_Stats { }
