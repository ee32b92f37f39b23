// Stand-in for the game's DestructibleType: DestructibleType, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

[Flags]
public enum DestructibleType { None = 0, Default = 1, Tree = 2, Character = 4, Everything = 7 }
