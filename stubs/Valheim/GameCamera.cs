// Stand-in for the game's GameCamera: GameCamera, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class GameCamera : MonoBehaviour { }

public partial class GameCamera
{
    public static bool InFreeFly() {  return default; }
    public static GameCamera instance;
}
