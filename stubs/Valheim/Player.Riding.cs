// Stand-in for the game's Player on a mount: the controller it sits on (a Sadle), what it carries, and the movement
// keys handed to the mount.
public partial class Player
{
    private object m_doodadController;
    public float m_maxCarryWeight = 300f;

    public void StartDoodadControl(object controller) => m_doodadController = controller;
    public void StopDoodadControl() => m_doodadController = null;

    /// <summary>The movement keys, for the mount the player rides.</summary>
    internal UnityEngine.Vector3 RideInput() => TakeInput() ? MoveInput() : UnityEngine.Vector3.zero;
}
