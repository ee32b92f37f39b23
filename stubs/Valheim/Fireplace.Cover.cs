// Stand-in for the game's Fireplace cover: a fire is blocked (and goes out) under the terrain, under
// something solid just above it, or when its smoke cannot get out.
using UnityEngine;

public partial class Fireplace
{
    private bool m_blocked;

    public bool IsBlocked() => m_blocked;
}
