// Stand-in for the game's TombStone: TombStone, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class TombStone : MonoBehaviour { }
