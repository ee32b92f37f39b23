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
    /// A village's own look: the dressing its tier builds in its middle (a watchtower, a dock), remembered by a
    /// signature so it is built once, and taken down and built again when the tier or the setting changes. The
    /// level pieces keep the prefabs the levels name.
    /// </summary>
    internal static partial class VillageLooks
    {
        /// <summary>What the village's dressing should be: 0 for none, else the tier and whether tiers are on.</summary>
        private static int SignatureOf(VillageLife.Place place)
        {
            if (place == null || place.Start || !VillageTiers.On)
            {
                return 0;
            }
            return 1 + VillageTierMath.Index(VillageTiers.TierOf(place));
        }

        /// <summary>Whether the village's dressing is not the one it should have.</summary>
        public static bool Stale(VillageLife.Place place)
        {
            return place != null && (place.DressSig != SignatureOf(place) || WallsOwed(place));
        }

        /// <summary>Brings the dressing up to date: the old one comes down, the tier's own goes up, marked with the signature.</summary>
        public static void Apply(VillageLife.Place place, Vector3 origin, float yaw, List<ZDO> dressed, List<ZDO> walls)
        {
            int sig = SignatureOf(place);
            Wall(place, origin, yaw, walls);
            if (place == null || place.DressSig == sig)
            {
                return;
            }

            int old = 0;
            foreach (ZDO zdo in dressed)
            {
                if (zdo != null && zdo.IsValid() && zdo.GetInt("MP_VillageDress", 0) != sig && ZDOMan.instance != null)
                {
                    zdo.SetOwner(ZDOMan.GetSessionID());
                    ZDOMan.instance.DestroyZDO(zdo);
                    old++;
                }
            }

            bool built = dressed.Exists(z => z != null && z.IsValid() && z.GetInt("MP_VillageDress", 0) == sig);
            int placed = sig != 0 && !built ? VillageTiers.Dress(place, origin, yaw, sig) : 0;
            place.DressSig = sig;
            if (old > 0 || placed > 0)
            {
                Plugin.Log.LogInfo("The village at " + Mathf.RoundToInt(place.Centre.x) + ", " + Mathf.RoundToInt(place.Centre.z) + " took down " + old + " and put up " + placed + " piece(s) of its dressing.");
            }
        }

        /// <summary>Shuts the gate of a walled village for an assault and opens it after.</summary>
        public static void Gate(VillageLife.Place place, bool open)
        {
            VillageTiers.Gate(place, open);
        }

        /// <summary>A number fixed for the site, the same in every session.</summary>
        public static uint SeedOf(VillageLife.Place place)
        {
            if (place == null)
            {
                return 0u;
            }
            return (uint)(Mathf.RoundToInt(place.Centre.x) * 73856093 ^ Mathf.RoundToInt(place.Centre.z) * 19349663);
        }

        /// <summary>The prefab a village puts up for a level's item; every village keeps the item's own.</summary>
        public static string Swap(VillageLife.Place place, string prefab, int index)
        {
            return prefab;
        }
    }
}
