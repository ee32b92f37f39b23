// Stand-in for the game's StaticTarget: StaticTarget, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class StaticTarget : MonoBehaviour { }
