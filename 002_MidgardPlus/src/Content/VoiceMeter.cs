using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// The live level of the microphone the voice settings name, beside its picker: the loudest
    /// sample picked up since the last frame sets how far the bar reaches. It reads the voice chat's
    /// own recording of that device, or records it itself while shown.
    /// </summary>
    internal partial class VoiceMeter : MonoBehaviour
    {
        public RectTransform Level;
        private AudioClip _clip;
        private string _device;
        private bool _own;
        private int _readAt;
        // The meter whose own recording runs on each device: a meter going away ends only its own, not a newer one's.
        private static readonly Dictionary<string, VoiceMeter> Recorders = new Dictionary<string, VoiceMeter>();

        private void Update()
        {
            string device = ProximityVoice.Device != null ? ProximityVoice.Device.Value ?? "" : "";
            AudioClip voice = ProximityVoice.Recording(device);
            if (voice != null && voice != _clip)
            {
                Stop();
                _clip = voice;
                _own = false;
                _device = device;
                _readAt = Microphone.GetPosition(device);
            }
            else if (_clip == null || _device != device || !_own && voice == null)
            {
                Stop();
                _clip = Microphone.Start(device, true, 1, ProximityVoice.Rate);
                _own = _clip != null;
                if (_own) Recorders[device] = this;
                _device = device;
                _readAt = 0;
            }
            if (_clip == null || Level == null) return;
            int now = Microphone.GetPosition(device);
            int count = (now - _readAt + _clip.samples) % _clip.samples;
            float peak = 0f;
            if (count > 0)
            {
                float[] samples = new float[count];
                _clip.GetData(samples, _readAt);
                _readAt = now;
                foreach (float s in samples) peak = Mathf.Max(peak, Mathf.Abs(s));
            }
            Level.anchorMax = new Vector2(Mathf.Clamp01(peak), 1f);
        }

        private void OnDestroy() => Stop();

        // A recording the meter started ends with it, unless the voice chat has taken the device since
        // or a newer meter records it.
        private void Stop()
        {
            if (_own && Recorders.TryGetValue(_device, out VoiceMeter recorder) && recorder == this)
            {
                Recorders.Remove(_device);
                if (ProximityVoice.Recording(_device) == null) Microphone.End(_device);
            }
            _clip = null;
            _own = false;
        }
    }
}
