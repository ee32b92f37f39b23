// Stand-in for the game's Player tutorial memory: the raven texts this character has been shown (kept with the
// character for the session), and showing one only once.
using System.Collections.Generic;

public partial class Player
{
    private readonly HashSet<string> m_shownTutorials = new HashSet<string>();

    public bool HaveSeenTutorial(string name) => m_shownTutorials.Contains(name);
    public void SetSeenTutorial(string name) => m_shownTutorials.Add(name);

    /// <summary>Has the raven show that text unless this character has seen it (or force), and marks it seen.</summary>
    public void ShowTutorial(string name, bool force = false)
    {
        if (HaveSeenTutorial(name) && !force) return;
        if (Tutorial.instance != null && Tutorial.instance.ShowText(name, force)) SetSeenTutorial(name);
    }
}
