// Stand-in for the Unity engine's AudioSource playing: the clip it plays, how it spreads in space, and
// whether it is playing (the stand-in has no speakers: a clip plays for its length of game time).
namespace UnityEngine
{
    public partial class AudioSource
    {
        private float m_playUntil = -1f;
        public AudioClip clip;
        public float spatialBlend;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        public bool loop;
        /// <summary>Stand-in: how many times Play started a clip.</summary>
        public int m_plays;

        public bool isPlaying => clip != null && (loop ? m_playUntil >= 0f : Time.time < m_playUntil);

        public void Play()
        {
            if (clip == null) return;
            m_plays++;
            m_playUntil = Time.time + clip.length;
        }

        public void Stop() => m_playUntil = -1f;
    }
}
