// Stand-in for the game's MusicMan playing: one per game on a screen (the instance), and the music it plays now.
using UnityEngine;

public partial class MusicMan
{
    /// <summary>The music playing now, or null.</summary>
    public MusicMan.NamedMusic m_currentMusic;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
