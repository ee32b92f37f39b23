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
    /// The bosses the director knows, by id and by prefab. Only the Mosskin has its creature and an on switch in this
    /// code; the others have their names and prefab names, and stay not live, as their prefabs are never made here.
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
            new BossProfile { Id = "vordr", Prefab = "MP_Vordr", NameKey = "vordr_name", StrikeDamage = () => Vordr.PoisonPoolDamage?.Value ?? 40f },
            new BossProfile { Id = "gravejarl", Prefab = "MP_Gravejarl", NameKey = "gravejarl_name", StrikeDamage = () => Gravejarl.Damage?.Value ?? 40f },
            new BossProfile { Id = "redone", Prefab = "MP_RedOne", NameKey = "redone_name", StrikeDamage = () => RedOne.SkyDamage?.Value ?? 40f },
            new BossProfile { Id = "ulfarr", Prefab = "MP_Ulfarr", NameKey = "ulfarr_name" },
            new BossProfile { Id = "thogn", Prefab = "MP_Thogn", NameKey = "thogn_name" },
        };

        public static BossProfile ForPrefab(string prefab) => All.Find(p => p.Prefab == prefab);
        public static BossProfile Get(string id) => All.Find(p => p.Id == id);
    }
}
