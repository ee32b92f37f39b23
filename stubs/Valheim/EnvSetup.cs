// Stand-in for the game's EnvSetup: EnvSetup, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class EnvSetup { }
