// Stand-in for the Unity engine's AudioSource: its loudness and pitch, as the mods tune them.
namespace UnityEngine
{
    public partial class AudioSource
    {
        public float volume = 1f;
        public float pitch = 1f;
    }
}
