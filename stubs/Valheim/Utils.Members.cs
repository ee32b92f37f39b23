// Stand-in for the game's Utils: more of its members, as the mods call them.
using System;
using System.Collections.Generic;
using UnityEngine;

public static partial class Utils
{
    /// <summary>The camera tagged MainCamera (the game camera's).</summary>
    public static Camera GetMainCamera() => GameObject.FindWithTag("MainCamera")?.GetComponent<Camera>();
    public static float LengthXZ(Vector3 position) => Mathf.Sqrt(position.x * position.x + position.z * position.z);
    public static Vector3 WorldToScreenPointScaled(Camera camera, object p1) {  return default; }
}
