// Stand-in for the game's Heightmap: more of its members, as the mods call them.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Heightmap
{
    public bool HaveQueuedRebuild() {  return default; }
    public void WorldToVertex(Vector3 position, out int cx, out int cy) { cx = default; cy = default; }
}
