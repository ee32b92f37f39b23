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
    public void TriggerMusic(string name) {  }
}
