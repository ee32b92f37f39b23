// Stand-in for the game's ZInput mouse wheel: what the game's controls read of the wheel.
public partial class ZInput
{
    public static float GetMouseScrollWheel() => Internal_GetMouseScrollWheel();
}
