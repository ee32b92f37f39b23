// Stand-in for the game's RandEventSystem: RandEventSystem, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class RandEventSystem : MonoBehaviour { }

public partial class RandEventSystem
{
    public object GetCurrentRandomEvent() {  return default; }
    public bool HaveEvent(string assaultName) {  return default; }
    public static RandEventSystem instance;
    public void SetRandomEventByName(string assaultName, Vector3 centre) {  }
}

public partial class RandEventSystem
{
    public RandomEvent GetActiveEvent() {  return default; }
    public void ResetRandomEvent() {  }
}
