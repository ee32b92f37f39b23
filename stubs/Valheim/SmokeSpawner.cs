// Stand-in for the game's SmokeSpawner: SmokeSpawner, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class SmokeSpawner : MonoBehaviour { }

public partial class SmokeSpawner
{
    public bool IsBlocked() {  return default; }
    public float m_testRadius;
    public void Spawn(float time) { }
}
