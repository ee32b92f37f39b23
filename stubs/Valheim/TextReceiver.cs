// Stand-in for the game's TextReceiver: TextReceiver, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial interface TextReceiver { }
