namespace MidgardPlus.Content
{
    /// <summary>The legends' states on the plugin's tick. Declared with the call its caller makes; the legends' own work completes it.</summary>
    internal static class LegendStates
    {
        internal static void Tick()
        {
        }
    }
}
