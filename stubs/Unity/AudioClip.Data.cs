// Stand-in for the Unity engine's AudioClip data: a clip made in code holds its samples (interleaved by
// channel), which GetData reads from an offset (wrapping around) and SetData writes.
using System;

namespace UnityEngine
{
    public partial class AudioClip
    {
        private float[] m_data = Array.Empty<float>();
        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, m_data = new float[lengthSamples * Math.Max(1, channels)] };
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            if (m_data.Length == 0) return false;
            for (int i = 0; i < data.Length; i++) data[i] = m_data[(offsetSamples * channels + i) % m_data.Length];
            return true;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            if (m_data.Length == 0) return false;
            for (int i = 0; i < data.Length; i++) m_data[(offsetSamples * channels + i) % m_data.Length] = data[i];
            return true;
        }

        internal void Write(int sample, float value) => m_data[sample % m_data.Length] = value;
    }
}
