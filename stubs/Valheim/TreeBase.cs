// Stand-in for the game's TreeBase: TreeBase, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class TreeBase : MonoBehaviour { }
