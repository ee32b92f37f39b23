// Stand-in for the game's LightLod: LightLod, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class LightLod : MonoBehaviour { }
