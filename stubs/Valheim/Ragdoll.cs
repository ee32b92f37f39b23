// Stand-in for the game's Ragdoll: Ragdoll, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Ragdoll : MonoBehaviour { }
