// Stand-in for the game's console command "stopevent": it ends the random event running now through the world's
// random-event system.
public partial class Terminal
{
    static Terminal()
    {
        new ConsoleCommand("stopevent", "stop the current random event", args => RandEventSystem.instance?.ResetRandomEvent());
    }
}
