// Stand-in for the game's GlobalKeys: GlobalKeys, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public enum GlobalKeys { NoCraftCost, NoWorkbench, NoBuildCost, AllPiecesUnlocked, NoBossPortals, WorldLevel, PlayerDamage, EnemyDamage }
