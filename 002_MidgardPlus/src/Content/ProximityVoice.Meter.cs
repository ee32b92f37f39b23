using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class ProximityVoice
    {
        /// <summary>The voice chat's recording of this device, or null while it records none of it.</summary>
        internal static AudioClip Recording(string device) => _mic != null && _micDevice == (device ?? "") ? _mic : null;
    }
}
