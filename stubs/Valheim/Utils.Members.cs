// Stand-in for the game's Utils: more of its members, as the mods call them.
using System;
using System.Collections.Generic;
using UnityEngine;

public static partial class Utils
{
    public static Camera GetMainCamera() {  return default; }
    public static object LengthXZ(Vector3 position) {  return default; }
    public static Vector3 WorldToScreenPointScaled(Camera camera, object p1) {  return default; }
}
