// Stand-in for the game's DestructibleType: DestructibleType, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public enum DestructibleType { }
