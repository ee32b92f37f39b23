// Stand-in for the game's IDestructible: IDestructible, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial interface IDestructible { }
