// Stand-in for the game's Vagon: Vagon, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Vagon : MonoBehaviour { }
