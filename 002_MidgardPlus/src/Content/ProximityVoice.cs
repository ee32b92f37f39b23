using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using MidgardPlus.Patches;

namespace MidgardPlus.Content
{
    /// <summary>
    /// Proximity voice: a player's microphone is heard by the players near them. While the push-to-talk
    /// key is held, or (with voice activation) while the microphone is loud enough, what it picks up goes
    /// to the server as 16-bit sound; the server, which knows the speaker by the connection the sound came
    /// in on, passes it to every player within the voice range (none while voice is muted on the server).
    /// A listener plays it where the speaker stands, quieter with distance, and a mark shows over the
    /// speaker while they talk.
    /// </summary>
    internal static partial class ProximityVoice
    {
        internal const string SendRpc = "MidgardPlus_VoiceSend";
        internal const string PlayRpc = "MidgardPlus_VoicePlay";
        /// <summary>Samples a second, one channel.</summary>
        internal const int Rate = 16000;
        /// <summary>The most sound sent at once: a quarter of a second.</summary>
        private const int MostSamples = Rate / 4;
        /// <summary>How long a speaker's mark stays after the last sound heard.</summary>
        private const float MarkSeconds = 0.4f;

        public static Synced<bool> Enabled;
        public static Synced<float> Range;
        public static Synced<bool> ServerMuted;
        public static ConfigEntry<bool> UseMicrophone;
        public static ConfigEntry<KeyboardShortcut> PushToTalk;
        public static ConfigEntry<bool> Activation;
        public static ConfigEntry<float> ActivationLevel;
        public static ConfigEntry<string> Device;
        public static ConfigEntry<float> Gain;
        public static ConfigEntry<bool> AutoGain;
        public static ConfigEntry<float> Volume;
        public static ConfigEntry<string> MutedPlayers;
        public static ConfigEntry<string> PlayerVolumes;
        public static ConfigEntry<bool> HearSelf;

        private sealed class Speaker
        {
            public GameObject Body;
            public AudioSource Source;
            public GameObject Mark;
            public float LastHeard = -100f;
        }

        private static readonly Dictionary<long, Speaker> Speakers = new Dictionary<long, Speaker>();
        private static ZRoutedRpc _registeredOn;
        private static AudioClip _mic;
        private static string _micDevice;
        private static int _readAt;

        /// <summary>The local player's sound went out this frame.</summary>
        public static bool Talking { get; private set; }

        public static bool On => Enabled != null && Enabled.Value;

        /// <summary>The device as the settings show it: its name, or the default one for an empty setting.</summary>
        public static string DeviceShown(string device)
        {
            return string.IsNullOrEmpty(device) ? Loc.T("voice_device_default") : device;
        }

        /// <summary>The device after this one: the default first, then each microphone the machine has, round again.</summary>
        public static string Cycle(string device)
        {
            List<string> all = new List<string> { "" };
            all.AddRange(Microphone.devices);
            int at = all.IndexOf(device ?? "");
            return all[(at + 1) % all.Count];
        }

        /// <summary>The voice calls, once for each session.</summary>
        public static void RegisterRpcs()
        {
            if (ZRoutedRpc.instance == null || _registeredOn == ZRoutedRpc.instance) return;
            _registeredOn = ZRoutedRpc.instance;
            ZRoutedRpc.instance.Register<ZPackage>(SendRpc, OnSend);
            ZRoutedRpc.instance.Register<ZPackage>(PlayRpc, OnPlay);
        }

        /// <summary>Reads the microphone and sends what it picked up while the player talks.</summary>
        public static void Tick()
        {
            Talking = false;
            Player me = Player.m_localPlayer;
            if (!On || me == null || ZRoutedRpc.instance == null || _registeredOn != ZRoutedRpc.instance || UseMicrophone == null || !UseMicrophone.Value)
            {
                StopMicrophone();
                return;
            }
            string device = Device != null ? Device.Value ?? "" : "";
            if (_mic == null || _micDevice != device)
            {
                StopMicrophone();
                _mic = Microphone.Start(device, true, 1, Rate);
                _micDevice = device;
                _readAt = 0;
                if (_mic == null) return;
            }
            int now = Microphone.GetPosition(device);
            int count = (now - _readAt + _mic.samples) % _mic.samples;
            if (count <= 0) return;
            count = Mathf.Min(count, MostSamples);
            float[] samples = new float[count];
            _mic.GetData(samples, _readAt);
            _readAt = (_readAt + count) % _mic.samples;

            float gain = Gain != null ? Mathf.Max(0f, Gain.Value) : 1f;
            float peak = 0f, sum = 0f;
            foreach (float s in samples) { peak = Mathf.Max(peak, Mathf.Abs(s) * gain); sum += s * s * gain * gain; }
            // Auto gain lifts a quiet voice, and holds a loud one, to a peak of 0.7.
            if (AutoGain != null && AutoGain.Value && peak > 0.001f) gain *= 0.7f / peak;
            float loudness = Mathf.Sqrt(sum / count);
            bool held = PushToTalk != null && Shortcuts.Held(PushToTalk.Value);
            bool loud = Activation != null && Activation.Value && loudness >= (ActivationLevel != null ? ActivationLevel.Value : 0.05f);
            if (!held && !loud || Ui.Busy() && !held) return;

            ZPackage pkg = new ZPackage();
            pkg.Write(me.transform.position);
            pkg.Write(Pack(samples, gain));
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), SendRpc, pkg);
            Talking = true;
        }

        /// <summary>Server: a speaker's sound, passed to everyone within the range.</summary>
        private static void OnSend(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !On || (ServerMuted != null && ServerMuted.Value)) return;
            // The speaker is whoever the connection the sound came in on belongs to; the host's own
            // player speaks without one.
            ZNetPeer from = VoiceArrival.Rpc != null ? ZNet.instance.GetPeer(VoiceArrival.Rpc) : null;
            long speaker;
            string name;
            if (from != null) { speaker = from.m_uid; name = from.m_playerName; }
            else if (VoiceArrival.Rpc == null && sender == ZNet.GetUID() && Player.m_localPlayer != null) { speaker = sender; name = Player.m_localPlayer.GetPlayerName(); }
            else return;
            Vector3 at = pkg.ReadVector3();
            byte[] sound = pkg.ReadByteArray();
            float range = RangeMetres();

            ZPackage out_ = new ZPackage();
            out_.Write(speaker);
            out_.Write(name);
            out_.Write(at);
            out_.Write(sound);
            if (Player.m_localPlayer != null && Vector3.Distance(Player.m_localPlayer.transform.position, at) <= range)
                ZRoutedRpc.instance.InvokeRoutedRPC(ZNet.GetUID(), PlayRpc, out_);
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                ZDO body = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
                if (body == null || Vector3.Distance(body.GetPosition(), at) > range) continue;
                out_.SetPos(0);
                ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, PlayRpc, out_);
            }
        }

        /// <summary>A listener: the server's sound of one speaker, played where they stand.</summary>
        private static void OnPlay(long sender, ZPackage pkg)
        {
            if (ZRoutedRpc.instance == null || sender != ZRoutedRpc.instance.GetServerPeerID() || !On) return;
            long speaker = pkg.ReadLong();
            string name = pkg.ReadString();
            Vector3 at = pkg.ReadVector3();
            float[] samples = Unpack(pkg.ReadByteArray());
            if (samples.Length == 0) return;
            if (speaker == ZNet.GetUID() && (HearSelf == null || !HearSelf.Value)) return;
            if (Listed(MutedPlayers, name)) return;
            Player me = Player.m_localPlayer;
            float distance = me != null ? Vector3.Distance(me.transform.position, at) : 0f;
            float range = RangeMetres();
            float volume = (Volume != null ? Mathf.Max(0f, Volume.Value) : 1f) * PlayerVolume(name) * Mathf.Clamp01(1f - distance / range);

            if (!Speakers.TryGetValue(speaker, out Speaker heard) || heard.Body == null)
            {
                GameObject body = new GameObject("MP_Voice_" + name);
                heard = new Speaker { Body = body, Source = body.AddComponent<AudioSource>() };
                heard.Source.spatialBlend = 1f;
                Speakers[speaker] = heard;
            }
            heard.Body.transform.position = at;
            heard.Source.maxDistance = range;
            AudioClip clip = AudioClip.Create("MP_Voice_" + name, samples.Length, 1, Rate, false);
            clip.SetData(samples, 0);
            heard.Source.clip = clip;
            heard.Source.volume = volume;
            heard.Source.Play();
            heard.LastHeard = Time.time;
        }

        /// <summary>A mark over each speaker heard a moment ago; none over the quiet.</summary>
        public static void PlaceMarks()
        {
            foreach (Speaker heard in Speakers.Values)
            {
                if (heard.Body == null) continue;
                bool talking = Time.time - heard.LastHeard < MarkSeconds;
                if (talking && heard.Mark == null)
                {
                    heard.Mark = new GameObject("MP_VoiceMark");
                    heard.Mark.transform.SetParent(heard.Body.transform, false);
                    heard.Mark.transform.localPosition = Vector3.up * 2.2f;
                }
                if (heard.Mark != null) heard.Mark.SetActive(talking);
            }
        }

        /// <summary>The speaker's mark, while they talk (null when quiet or never heard).</summary>
        internal static GameObject MarkOf(long speaker)
        {
            return Speakers.TryGetValue(speaker, out Speaker heard) && heard.Mark != null && heard.Mark.activeSelf ? heard.Mark : null;
        }

        /// <summary>The sound source playing a speaker, or null.</summary>
        internal static AudioSource SourceOf(long speaker)
        {
            return Speakers.TryGetValue(speaker, out Speaker heard) ? heard.Source : null;
        }

        /// <summary>Leaving: the microphone stops and every speaker goes.</summary>
        public static void Reset()
        {
            StopMicrophone();
            foreach (Speaker heard in Speakers.Values)
                if (heard.Body != null) UnityEngine.Object.Destroy(heard.Body);
            Speakers.Clear();
            _registeredOn = null;
            Talking = false;
        }

        private static void StopMicrophone()
        {
            if (_mic == null) return;
            Microphone.End(_micDevice);
            _mic = null;
            _micDevice = null;
        }

        private static float RangeMetres() => Mathf.Max(1f, Range != null ? Range.Value : 30f);

        /// <summary>16-bit samples, the gain applied and held within full scale.</summary>
        private static byte[] Pack(float[] samples, float gain)
        {
            byte[] bytes = new byte[samples.Length * 2];
            for (int i = 0; i < samples.Length; i++)
            {
                short value = (short)Mathf.RoundToInt(Mathf.Clamp(samples[i] * gain, -1f, 1f) * short.MaxValue);
                bytes[i * 2] = (byte)(value & 0xFF);
                bytes[i * 2 + 1] = (byte)((value >> 8) & 0xFF);
            }
            return bytes;
        }

        private static float[] Unpack(byte[] bytes)
        {
            float[] samples = new float[bytes.Length / 2];
            for (int i = 0; i < samples.Length; i++) samples[i] = (short)(bytes[i * 2] | (bytes[i * 2 + 1] << 8)) / (float)short.MaxValue;
            return samples;
        }

        private static bool Listed(ConfigEntry<string> list, string name)
        {
            if (list == null || string.IsNullOrWhiteSpace(list.Value)) return false;
            foreach (string entry in list.Value.Split(','))
                if (string.Equals(entry.Trim(), name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>A player's own volume from "Name=0.5, Other=2"; 1 when not listed.</summary>
        private static float PlayerVolume(string name)
        {
            if (PlayerVolumes == null || string.IsNullOrWhiteSpace(PlayerVolumes.Value)) return 1f;
            foreach (string entry in PlayerVolumes.Value.Split(','))
            {
                int eq = entry.IndexOf('=');
                if (eq <= 0 || !string.Equals(entry.Substring(0, eq).Trim(), name, StringComparison.OrdinalIgnoreCase)) continue;
                if (float.TryParse(entry.Substring(eq + 1).Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float v)) return Mathf.Max(0f, v);
            }
            return 1f;
        }
    }
}
