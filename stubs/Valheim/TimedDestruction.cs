// Stand-in for the game's TimedDestruction: TimedDestruction, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class TimedDestruction : MonoBehaviour { }
