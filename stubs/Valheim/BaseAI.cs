// Stand-in for the game's BaseAI: BaseAI, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class BaseAI : MonoBehaviour { }

public partial class BaseAI
{
    public TimeSpan GetTimeSinceSpawned() {  return default; }
    public bool IsAggravatable() {  return default; }
    public bool IsAlerted() {  return default; }
    public static bool IsEnemy(Character a, Character b) => a != null && b != null && a != b && a.GetFaction() != b.GetFaction();
    public void StopMoving() {  }
}
