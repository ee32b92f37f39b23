// Stand-in for the game's player controls in a fixed step: while the local player takes input, its movement
// buttons (Forward, Backward, Left, Right) set its move direction relative to where it faces; a player in the
// water then swims (Character's swim step) at its swim speed.
using UnityEngine;

public partial class Player
{
    /// <summary>Whether the controls reach the player: the local player, alive, with no chat, console, menu, bag or text input open.</summary>
    private bool TakeInput() => this == m_localPlayer && !IsDead() && !InCutscene() && !IsTeleporting()
        && (Chat.instance == null || !Chat.instance.HasFocus()) && !Console.IsVisible() && !Menu.IsVisible()
        && !InventoryGui.IsVisible() && !TextInput.IsVisible();

    private void UpdateMotion(float dt)
    {
        if (this == m_localPlayer) SetMoveDir(TakeInput() ? MoveInput() : Vector3.zero);
        if (IsSwimming()) UpdateWaterMotion(m_swimSpeed, dt);
    }

    private Vector3 MoveInput()
    {
        Vector3 forward = transform.forward, right = transform.right;
        forward.y = 0f;
        right.y = 0f;
        Vector3 dir = Vector3.zero;
        if (ZInput.GetButton("Forward")) dir += forward;
        if (ZInput.GetButton("Backward")) dir -= forward;
        if (ZInput.GetButton("Right")) dir += right;
        if (ZInput.GetButton("Left")) dir -= right;
        return dir.sqrMagnitude > 0f ? dir.normalized : Vector3.zero;
    }
}
