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
    /// The bosses the director knows, by id and by prefab. Only the Mosskin has its creature in this code, so it is the
    /// one profile: the other bosses' prefabs are never made here.
    /// </summary>
    internal static partial class BossProfiles
    {
        private static readonly List<BossProfile> All = new List<BossProfile>
        {
            new BossProfile
            {
                Id = "mosskin", Prefab = Mosskin.PrefabName, NameKey = "mosskin_name",
                Alive = () => Mosskin.On, StrikeDamage = () => Mosskin.EarthquakeDamage?.Value ?? 60f
            },
        };

        public static BossProfile ForPrefab(string prefab) => All.Find(p => p.Prefab == prefab);
        public static BossProfile Get(string id) => All.Find(p => p.Id == id);
    }
}
