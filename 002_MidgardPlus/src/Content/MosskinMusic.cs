using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// His own music for the fight and for his frenzy, added to the game's music list and
    /// played through it.
    /// </summary>
    internal static class MosskinMusic
    {
        private const string BundleName = "midgardplus_mosskin.bundle";
        private const string FightClip = "mosskin_fight";
        private const string FrenzyClip = "mosskin_frenzy";

        internal const string FightName = "MP_Mosskin_Fight";
        internal const string FrenzyName = "MP_Mosskin_Frenzy";

        internal static Synced<bool> Enabled;
        private static bool _placed;
        private static bool _looked;

        internal static bool On { get { return Mosskin.On && Enabled != null && Enabled.Value; } }

        internal static void Forget()
        {
            _placed = false;
            _looked = false;
            // Clears the current track too, so after a reset the next Fight or Frenzy call
            // triggers the music again.
            _playing = "";
        }

        /// <summary>
        /// Adds ours to the game's own list once, for the same reason as the spawn table: a second
        /// pass over what is already there would double the music rather than extend it.
        /// </summary>
        private static bool Place()
        {
            // Checked before the game's music list, so once placed the list is not looked at
            // again.
            if (_placed) return true;
            // Returns before setting _looked, so a call made before the music manager exists can
            // still try again later.
            if (MusicMan.instance == null || MusicMan.instance.m_music == null) return false;
            // And only once even when it found nothing, so the bundle is not read again and again.
            if (_looked) return false;
            _looked = true;

            var fight = Clip(FightClip);
            var frenzy = Clip(FrenzyClip);
            if (fight == null && frenzy == null)
            {
                Plugin.Log.LogWarning("Mosskin has no music in this build, so his fight uses whatever the game would play. "
                    + "Everything else is unaffected.");
                return false;
            }

            int added = 0;
            // Each piece is added on its own, so a bundle with only one of the two clips still
            // brings that one.
            if (Add(FightName, fight)) added++;
            if (Add(FrenzyName, frenzy)) added++;
            _placed = added > 0;
            if (_placed) Plugin.Log.LogInfo("Mosskin brought " + added + " piece(s) of his own music.");
            return _placed;
        }

        private static AudioClip Clip(string name)
        {
            var bundle = Bundles.Open(BundleName);
            if (bundle == null) return null;
            var c = bundle.LoadAsset<AudioClip>(name);
            if (c == null) Plugin.Detail("Mosskin: the bundle holds no sound called " + name + ".");
            return c;
        }

        private static bool Add(string name, AudioClip clip)
        {
            if (clip == null) return false;
            var into = MusicMan.instance.m_music;
            // An entry of the same name already in the list counts as added, so a second pass
            // doesn't double the track.
            foreach (var n in into)
                if (n != null && n.m_name == name) return true;

            var m = new MusicMan.NamedMusic();
            m.m_name = name;
            m.m_clips = new[] { clip };
            m.m_loop = true;
            // Starts over rather than resuming where it left off.
            m.m_resume = false;
            m.m_volume = 1f;
            m.m_fadeInTime = 2f;
            // Not a layer over what the biome is already doing, which is most of the point.
            m.m_alwaysFadeout = true;
            m.m_ambientMusic = false;
            m.m_enabled = true;
            into.Add(m);
            return true;
        }

        /// <summary>He has noticed you, or come after you. Plays as he does.</summary>
        internal static void Fight()
        {
            Play(FightName);
        }

        internal static void Frenzy()
        {
            Play(FrenzyName);
        }

        private static void Play(string name)
        {
            if (!On || string.IsNullOrEmpty(name)) return;
            if (!Place()) return;
            // Stops the 1.5 s proximity check from retriggering the track that is already playing.
            if (_playing == name) return;
            try
            {
                MusicMan.instance.TriggerMusic(name);
                _playing = name;
                Plugin.Detail("Mosskin music: " + name + " is playing.");
            }
            catch (System.Exception e)
            {
                Plugin.Detail("Mosskin music could not start " + name + ": " + e.Message);
            }
        }

        /// <summary>
        /// Only forgets the current track and stops nothing in the game's music; the next Fight
        /// call triggers it again.
        /// </summary>
        internal static void Quiet() { _playing = ""; }

        private static string _playing = "";
    }
}
