// Stand-in for the game's MusicMan: MusicMan, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class MusicMan : MonoBehaviour { }

public partial class MusicMan
{
    public static MusicMan instance;
}

public partial class MusicMan
{
    public partial class NamedMusic { }
}

public partial class MusicMan
{
    public partial class NamedMusic
    {
        public bool m_alwaysFadeout;
        public bool m_ambientMusic;
        public AudioClip[] m_clips = new AudioClip[0];
        public bool m_enabled;
        public float m_fadeInTime;
        public bool m_loop;
        public string m_name;
        public bool m_resume;
        public float m_volume;
    }
}

public partial class MusicMan
{
    public List<MusicMan.NamedMusic> m_music = new List<MusicMan.NamedMusic>();
    /// <summary>Plays the named music: the enabled entry of that name becomes the current one; an unknown name plays nothing.</summary>
    public void TriggerMusic(string name)
    {
        MusicMan.NamedMusic found = m_music.Find(m => m != null && m.m_enabled && m.m_name == name);
        if (found != null) m_currentMusic = found;
    }
}
