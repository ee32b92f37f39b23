namespace MidgardPlus.Content
{
    internal static partial class PilotMore
    {
        /// <summary>Runs a console line as the pilot's player would type it.</summary>
        public static void Cmd(string line) => global::Console.instance?.TryRunCommand(line, false, true);
    }
}
