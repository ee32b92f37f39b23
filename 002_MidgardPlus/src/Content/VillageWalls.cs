using System.Collections.Generic;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// "Village walls": a walled village (a stronghold, with village tiers on) stands inside a ring of wooden walls on
    /// its tier's wall ring, with a gate at its front, where the trader stands. Each piece is marked "MP_VillageWall"
    /// with its place on the ring, so the ring is looked over once a day (WallDay) and only the broken places are put
    /// back; a village no longer walled has its walls taken down.
    /// </summary>
    internal static partial class VillageLooks
    {
        internal static Synced<bool> Walls;

        private const string WallKey = "MP_VillageWall";
        /// <summary>The width of one wooden wall.</summary>
        private const float WallWidth = 2f;

        /// <summary>Whether the village stands inside walls.</summary>
        internal static bool Walled(VillageLife.Place place)
        {
            return Walls is { Value: true } && place != null && !place.Start && VillageTiers.Walled(place);
        }

        /// <summary>Whether the walls want a look: today's is still to come, or walls stand that are no longer wanted.</summary>
        private static bool WallsOwed(VillageLife.Place place)
        {
            return Walled(place) ? place.WallDay != VillageLife.Today() : place.WallDay >= 0;
        }

        /// <summary>Puts back the broken places of the ring, once a day, or takes the walls down.</summary>
        private static void Wall(VillageLife.Place place, Vector3 origin, float yaw, List<ZDO> walls)
        {
            if (place == null)
            {
                return;
            }
            if (!Walled(place))
            {
                int down = 0;
                foreach (ZDO zdo in walls)
                {
                    if (zdo != null && zdo.IsValid() && ZDOMan.instance != null)
                    {
                        zdo.SetOwner(ZDOMan.GetSessionID());
                        ZDOMan.instance.DestroyZDO(zdo);
                        down++;
                    }
                }
                place.WallDay = -1;
                if (down > 0)
                {
                    Plugin.Log.LogInfo("The village at " + Mathf.RoundToInt(place.Centre.x) + ", " + Mathf.RoundToInt(place.Centre.z) + " took down " + down + " piece(s) of its walls.");
                }
                return;
            }
            int today = VillageLife.Today();
            if (place.WallDay == today)
            {
                return;
            }
            place.WallDay = today;
            HashSet<int> standing = new HashSet<int>();
            foreach (ZDO zdo in walls)
            {
                if (zdo != null && zdo.IsValid())
                {
                    standing.Add(zdo.GetInt(WallKey, 0));
                }
            }
            float radius = VillageTiers.WallRadius(place);
            int count = Mathf.Max(8, Mathf.CeilToInt(2f * Mathf.PI * radius / WallWidth));
            int put = 0;
            for (int i = 0; i < count; i++)
            {
                int mark = i + 1;
                if (standing.Contains(mark))
                {
                    continue;
                }
                Quaternion turn = Quaternion.Euler(0f, yaw + 360f * i / count, 0f);
                Vector3 at = VillageLife.OnGround(origin + turn * new Vector3(0f, 0f, radius));
                if (VillageLife.PlacePiece(i == 0 ? "wood_gate" : "woodwall", at, turn, zdo => zdo.Set(WallKey, mark)))
                {
                    put++;
                }
            }
            if (put > 0)
            {
                Plugin.Log.LogInfo("The village at " + Mathf.RoundToInt(place.Centre.x) + ", " + Mathf.RoundToInt(place.Centre.z) + " put up " + put + " piece(s) of its walls.");
            }
        }
    }
}
