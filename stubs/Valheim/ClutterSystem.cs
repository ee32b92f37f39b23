// Stand-in for the game's ClutterSystem: the grass. A reset clears what grew over an area; the
// stand-in records the resets.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;
    public readonly List<(Vector3 center, float radius)> m_resets = new List<(Vector3, float)>();
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public void ResetGrass(Vector3 center, float radius) => m_resets.Add((center, radius));
}
