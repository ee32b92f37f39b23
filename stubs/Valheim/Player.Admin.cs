// Stand-in for the game's Player: the debug switches the admin commands toggle (god, ghost, fly),
// as the player's own state.
using UnityEngine;

public partial class Player
{
    private bool m_godMode;
    private bool m_ghostMode;
    private bool m_debugFly;

    public bool IsDebugFlying() => m_debugFly;
}
