// Stand-in for the game's SapCollector: SapCollector, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class SapCollector : MonoBehaviour { }
