// Stand-in for the game's LightFlicker: LightFlicker, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class LightFlicker : MonoBehaviour { }
