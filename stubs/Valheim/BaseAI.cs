// Stand-in for the game's BaseAI: BaseAI, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class BaseAI : MonoBehaviour { }

public partial class BaseAI
{
    public object GetTimeSinceSpawned() {  return default; }
    public bool IsAggravatable() {  return default; }
    public bool IsAlerted() {  return default; }
    public static bool IsEnemy(Character self, Character target) {  return default; }
    public void StopMoving() {  }
}
