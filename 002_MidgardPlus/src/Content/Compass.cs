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
    /// The mod's markers on the compass bar: each under an id, with where it points, its icon and colour, and whether
    /// it shows its distance. Setting an id again moves it; removing it takes it off.
    /// </summary>
    internal static partial class Compass
    {
        internal sealed class Marker
        {
            public Vector3 Where;
            public Sprite Icon;
            public Color Colour;
            public bool Distance;
        }

        /// <summary>Whether the compass also shows the map's markers.</summary>
        public static bool WantsMapMarkers;

        internal static readonly Dictionary<string, Marker> Markers = new Dictionary<string, Marker>(StringComparer.Ordinal);

        public static void SetMarker(string markerId, Vector3 where, Sprite icon, Color colour, bool distance)
        {
            if (string.IsNullOrEmpty(markerId))
            {
                return;
            }
            if (!Markers.TryGetValue(markerId, out Marker marker))
            {
                Markers[markerId] = marker = new Marker();
            }
            marker.Where = where;
            marker.Icon = icon;
            marker.Colour = colour;
            marker.Distance = distance;
        }

        public static void RemoveMarker(string markerId)
        {
            if (markerId != null)
            {
                Markers.Remove(markerId);
            }
        }
    }
}
