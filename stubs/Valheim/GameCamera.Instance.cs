// Stand-in for the game's GameCamera instance: the one camera of a game with a local player.
public partial class GameCamera
{
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
}
