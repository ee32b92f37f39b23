using System;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// The first village pinned on the map and bearing on the Compass.
    ///
    /// Once the world has laid out the first village, its spot is looked up and marked on the map
    /// and the compass. If none turns up within a while, the world is taken to have none.
    /// </summary>
    internal static class VillageMarker
    {
        private static Minimap.PinData _pin;

        /// <summary>
        /// Set once the look-up has an answer, found or given up; Found does no more looking after
        /// that.
        /// </summary>
        private static bool _looked;

        /// <summary>
        /// Tick runs at most once every Every seconds of game time.
        /// </summary>
        private static float _next;

        /// <summary>
        /// Zero means the waiting has not started yet; the first miss starts the Patience window.
        /// </summary>
        private static float _giveUpAt;

        private const string MarkerId = "village-start";

        private const float Every = 5f;

        private const float Patience = 30f;

        /// <summary>Whether this world's first village was found.</summary>
        internal static bool Known => _where != Vector3.zero;

        /// <summary>Whether it was looked for and there is an answer either way.</summary>
        internal static bool Settled => _looked || Known;

        /// <summary>Whether it was looked for and does not exist although the world offered one.</summary>
        internal static bool Missing => _looked && !Known && VillageStart.Offered;

        /// <summary>Where the pin went.</summary>
        internal static Vector3 Where => _where;

        /// <summary>Whether this world's starting village has been found yet.</summary>
        internal static bool Locate() => Found();

        /// <summary>Forgets the located village so a new world looks again, and drops the pin.</summary>
        internal static void Reset()
        {
            _looked = false;
            _where = Vector3.zero;
            // Clearing the timers lets a new world start looking on its next tick and gives it a
            // fresh Patience window.
            _next = 0f;
            _giveUpAt = 0f;
            if (_pin != null && Minimap.instance != null)
            {
                // Errors from removing the pin are swallowed so a reset never stops part way; the
                // pin and the compass marker are still dropped below.
                try { Minimap.instance.RemovePin(_pin); }
                catch (Exception) { }
            }
            _pin = null;
            Compass.RemoveMarker(MarkerId);
        }

        internal static void Tick()
        {
            if (Time.time < _next) return;
            _next = Time.time + Every;

            if (!Village.On) return;
            if (Village.NearTheStart == null || !Village.NearTheStart.Value) return;

            if (Player.m_localPlayer == null || Minimap.instance == null) return;
            if (!Found()) return;

            // The pin is added only once per world; later ticks only refresh the compass marker.
            if (_pin == null)
            {
                _pin = Minimap.instance.AddPin(_where, Minimap.PinType.Icon3,
                    Loc.T("village_name"), false, false);
                Sprite loaded = Art.Sprite("MP_Village");
                if (_pin != null && loaded != null)
                {
                    _pin.m_icon = loaded;
                }
            }

            // The compass takes the pin's icon, so it is null when the pin could not be made.
            Compass.SetMarker(MarkerId, _where, _pin != null ? _pin.m_icon : null,
                new Color(0.45f, 0.85f, 0.45f, 1f), true);
        }

        private static bool Found()
        {
            // Once the look-up is settled, later calls only report what was found.
            if (_looked) return _where != Vector3.zero;
            if (ZoneSystem.instance == null) return false;

            try
            {
                if (ZoneSystem.instance.GetLocationIcon("MP_VillageStart", out Vector3 where))
                {
                    _looked = true;
                    _where = where;
                    Plugin.Log.LogInfo(
                        $"The first village sits at {Mathf.RoundToInt(where.x)}, " +
                        $"{Mathf.RoundToInt(where.z)}, and is marked on the map and compass.");
                    return true;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug($"Could not look up the first village: {e.Message}");
            }

            // The world gets some time to lay the village out before it is taken to have none.
            if (_giveUpAt == 0f) _giveUpAt = Time.time + Patience;
            if (Time.time < _giveUpAt) return false;
            // After giving up, nothing is looked up again until Reset.
            _looked = true;

            if (VillageStart.Offered)
            {
                Plugin.Log.LogWarning(
                    $"This world was made with Village near the start on, but no " +
                    $"flat meadows clearing was found near where you wake, so there is no first " +
                    $"village in it. Nothing else is affected and Hugin says so in " +
                    $"game.");
            }
            else
            {
                Plugin.Log.LogInfo(
                    $"This world was made before Village near the start, or with " +
                    $"it off, so no first village was laid out. Run genloc once in " +
                    $"the console with devcommands on to put one into ground nobody has explored yet.");
            }
            return false;
        }

        // Zero stands for no village found.
        private static Vector3 _where = Vector3.zero;
    }
}
