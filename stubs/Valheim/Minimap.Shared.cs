// Stand-in for the game's Minimap land explored by others: land a shared map shows, kept apart from what the local
// player explored themselves, one map cell at a time.
using System.Collections.Generic;
using UnityEngine;

public partial class Minimap
{
    private readonly HashSet<Vector2Int> m_exploredOthers = new HashSet<Vector2Int>();

    /// <summary>Marks a cell explored by others; false when it already was.</summary>
    private bool ExploreOthers(int pixelX, int pixelY) => m_exploredOthers.Add(new Vector2Int(pixelX, pixelY));
}
