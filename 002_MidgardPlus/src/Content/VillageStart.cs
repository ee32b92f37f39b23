using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>The first village, in the meadows not far from where every player starts.</summary>
    internal static partial class VillageStart
    {
        /// <summary>Whether this world was given a first village (Village near the start on when its land was made).</summary>
        public static bool Offered;

        private delegate void PutLocation(ZoneSystem zones, ZoneSystem.ZoneLocation location, Vector3 pos, bool generated);
        private static readonly PutLocation Put = SafeAccess.Call<PutLocation>(typeof(ZoneSystem), "RegisterLocation", typeof(ZoneSystem.ZoneLocation), typeof(Vector3), typeof(bool));

        /// <summary>
        /// Sets the first village down again: tries spots in rings going out from the start, in the meadows, in a zone
        /// holding no other place, on ground that fits a village; false when none does.
        /// </summary>
        public static bool Place(ZoneSystem zones)
        {
            ZoneSystem.ZoneLocation start = zones?.m_locations.Find(l => l != null && l.m_prefabName == "MP_VillageStart");
            if (start == null || Put == null || WorldGenerator.instance == null)
            {
                return false;
            }
            float near = Mathf.Max(start.m_minDistance, 50f);
            float far = start.m_maxDistance > near ? start.m_maxDistance : near + 500f;
            for (float distance = near; distance <= far; distance += 32f)
            {
                for (float angle = 0f; angle < 360f; angle += 15f)
                {
                    Vector3 at = Quaternion.Euler(0f, angle, 0f) * new Vector3(0f, 0f, distance);
                    if (zones.m_locationInstances.ContainsKey(ZoneSystem.GetZone(at))
                        || (WorldGenerator.instance.GetBiome(at) & Heightmap.Biome.Meadows) == 0
                        || !VillageSite.Fits("MP_VillageStart", at))
                    {
                        continue;
                    }
                    at.y = WorldGenerator.instance.GetHeight(at.x, at.z);
                    Put(zones, start, at, false);
                    return true;
                }
            }
            return false;
        }
    }
}
