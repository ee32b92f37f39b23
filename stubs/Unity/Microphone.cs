// Stand-in for the Unity engine's Microphone: the recording devices and a looping recording into a clip.
// The stand-in's devices hear nothing by themselves: what a device picks up is handed to it with Hear
// (the stand-in's own way in, as Input.Press is for keys), and it is written into the recording clip at
// the recording position, which then moves on.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Microphone
    {
        private sealed class Recording { public AudioClip Clip; public bool Loop; public int Position; }
        private static readonly List<string> s_devices = new List<string> { "Stand-in microphone", "Stand-in headset" };
        private static readonly Dictionary<string, Recording> s_recordings = new Dictionary<string, Recording>();

        public static string[] devices => s_devices.ToArray();

        /// <summary>Starts recording from the device (null or empty: the first) into a clip of that many seconds.</summary>
        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            string device = Resolve(deviceName);
            if (device == null) return null;
            AudioClip clip = AudioClip.Create("Microphone", Math.Max(1, lengthSec) * frequency, 1, frequency, false);
            s_recordings[device] = new Recording { Clip = clip, Loop = loop };
            return clip;
        }

        public static void End(string deviceName)
        {
            string device = Resolve(deviceName);
            if (device != null) s_recordings.Remove(device);
        }

        public static bool IsRecording(string deviceName)
        {
            string device = Resolve(deviceName);
            return device != null && s_recordings.ContainsKey(device);
        }

        /// <summary>The sample the next sound will be written at.</summary>
        public static int GetPosition(string deviceName)
        {
            string device = Resolve(deviceName);
            return device != null && s_recordings.TryGetValue(device, out Recording r) ? r.Position : 0;
        }

        /// <summary>Stand-in: the device picks up these samples (written into its recording, if it records).</summary>
        public static void Hear(string deviceName, float[] samples)
        {
            string device = Resolve(deviceName);
            if (device == null || !s_recordings.TryGetValue(device, out Recording r)) return;
            int length = r.Clip.samples;
            foreach (float sample in samples)
            {
                if (r.Position >= length)
                {
                    if (!r.Loop) return;
                    r.Position = 0;
                }
                r.Clip.Write(r.Position++, sample);
            }
            if (r.Loop && r.Position >= length) r.Position = 0;
        }

        private static string Resolve(string deviceName) =>
            string.IsNullOrEmpty(deviceName) ? (s_devices.Count > 0 ? s_devices[0] : null) : s_devices.Contains(deviceName) ? deviceName : null;
    }
}
