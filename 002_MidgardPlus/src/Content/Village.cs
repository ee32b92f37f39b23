using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// The mod's villages themselves: the trader, banner and villager prefabs, the village locations the world is
    /// given (the plain village, the first village near the start, and the three tiered ones), and the hut a level
    /// four village builds.
    /// </summary>
    internal static partial class Village
    {
        internal const string TraderName = "MP_VillageTrader";
        internal const string BannerName = "MP_VillageBanner";
        internal const string VillagerName = "MP_Villager";

        /// <summary>Villages at all.</summary>
        internal static Synced<bool> Enabled;
        /// <summary>How many villages new land gets, in percent of the usual count (0 to 200).</summary>
        public static Synced<int> Rarity;
        /// <summary>Whether the world has a first village near the start.</summary>
        public static Synced<bool> NearTheStart;

        /// <summary>How many plain villages a world gets at a rarity of 100.</summary>
        private const int PlainCount = 30;

        public static bool On => Enabled is { Value: true };

        public static readonly int VillagerHash = VillagerName.GetStableHashCode();

        private static GameObject _holder;
        private static readonly Dictionary<string, GameObject> Made = new Dictionary<string, GameObject>(StringComparer.Ordinal);

        public static void Init()
        {
            PrefabManager.OnVanillaPrefabsAvailable += Register;
        }

        /// <summary>Each new game: the prefabs join its scene and the village locations its world.</summary>
        private static void Register()
        {
            foreach (string name in new[] { TraderName, BannerName, VillagerName })
            {
                PrefabManager.Instance.AddPrefab(Prefab(name, null));
            }

            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null)
            {
                return;
            }

            int rarity = Mathf.Clamp(Rarity?.Value ?? 100, 0, 200);
            Location(zones, "MP_VillageStart", Heightmap.Biome.Meadows, On && NearTheStart is { Value: true } ? 1 : 0, 150f, 600f);
            Location(zones, "MP_Village", Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains, On ? Mathf.RoundToInt(PlainCount * rarity / 100f) : 0, 600f, 0f);
            Location(zones, VillageTiers.HamletName, VillageTierMath.Biomes(VillageTier.Hamlet), 0, 300f, 0f);
            Location(zones, VillageTiers.TownName, VillageTierMath.Biomes(VillageTier.Town), 0, 1500f, 0f);
            Location(zones, VillageTiers.StrongholdName, VillageTierMath.Biomes(VillageTier.Stronghold), 0, 2500f, 0f);
            VillageTiers.Remember(Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains);
            VillageStart.Offered = On && NearTheStart is { Value: true };
            VillageTiers.Sync();
        }

        /// <summary>A village location in the world's list, with its trader a few metres from the middle.</summary>
        private static void Location(ZoneSystem zones, string name, Heightmap.Biome biome, int quantity, float min, float max)
        {
            if (zones.m_locations.Exists(l => l != null && l.m_prefabName == name))
            {
                return;
            }

            float radius = VillageTiers.RadiusOf(name);
            GameObject plan = Prefab(name, new[] { TraderName });
            zones.m_locations.Add(new ZoneSystem.ZoneLocation
            {
                m_prefabName = name,
                m_hash = name.GetStableHashCode(),
                m_prefab = plan,
                m_biome = biome,
                m_quantity = quantity,
                m_minDistance = min,
                m_maxDistance = max,
                m_exteriorRadius = radius,
                m_minAltitude = 1f,
                m_maxAltitude = 1000f,
                m_minTerrainDelta = 0f,
                m_maxTerrainDelta = VillageTiers.SpreadOf(name),
                m_unique = name == "MP_VillageStart",
                m_group = "MP_Villages"
            });
        }

        /// <summary>A blank prefab out of the world; a networked one, or a location plan holding its pieces as named children.</summary>
        private static GameObject Prefab(string name, string[] parts)
        {
            if (Made.TryGetValue(name, out GameObject known) && known != null)
            {
                return known;
            }

            if (_holder == null)
            {
                _holder = new GameObject("MP_VillagePrefabs");
                _holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_holder);
            }

            GameObject made = new GameObject(name);
            made.transform.SetParent(_holder.transform, false);
            if (parts == null)
            {
                made.AddComponent<ZNetView>().m_persistent = true;
                made.AddComponent<BoxCollider>();
                if (name == TraderName)
                {
                    made.AddComponent<Trader>().m_name = TraderName;
                }
                if (name == BannerName)
                {
                    made.AddComponent<Piece>().m_name = "$piece_banner01";
                }
                if (name == VillagerName)
                {
                    made.AddComponent<VillageTalk.Folk>();
                }
            }
            else
            {
                foreach (string part in parts)
                {
                    GameObject child = new GameObject(part);
                    child.transform.SetParent(made.transform, false);
                    child.transform.localPosition = new Vector3(0f, 0f, 4f);
                }
            }

            Made[name] = made;
            return made;
        }

        /// <summary>The new house of level four, laid on the plan as named children: a floor of four, half walls round it, and a door.</summary>
        public static void Hut(GameObject plan, Vector3 at, float yaw)
        {
            Quaternion turn = Quaternion.Euler(0f, yaw, 0f);
            void Part(string prefab, Vector3 offset, float turnBy)
            {
                GameObject child = new GameObject(prefab);
                child.transform.SetParent(plan.transform, false);
                child.transform.localPosition = at + turn * offset;
                child.transform.localRotation = Quaternion.Euler(0f, yaw + turnBy, 0f);
            }

            for (int x = 0; x < 2; x++)
            {
                for (int z = 0; z < 2; z++)
                {
                    Part("wood_floor", new Vector3(x * 2f - 1f, 0f, z * 2f - 1f), 0f);
                }
            }

            Part("wood_wall_half", new Vector3(0f, 0f, 2f), 0f);
            Part("wood_wall_half", new Vector3(2f, 0f, 0f), 90f);
            Part("wood_wall_half", new Vector3(-2f, 0f, 0f), 90f);
            Part("wood_door", new Vector3(0f, 0f, -2f), 0f);
        }

        /// <summary>The prefab's snap points, in its own space.</summary>
        public static List<Vector3> Snaps(GameObject prefab)
        {
            List<Vector3> points = new List<Vector3>();
            if (prefab == null)
            {
                return points;
            }

            foreach (Transform child in prefab.transform)
            {
                if (child.CompareTag("snappoint"))
                {
                    points.Add(child.localPosition);
                }
            }

            return points;
        }

        /// <summary>The way the widest pair of grips runs, in degrees round the up axis; 0 with fewer than two.</summary>
        public static float Bearing(List<Vector3> grips)
        {
            if (grips == null || grips.Count < 2)
            {
                return 0f;
            }

            Vector3 a = grips[0], b = grips[0];
            float widest = -1f;
            foreach (Vector3 p in grips)
            {
                foreach (Vector3 q in grips)
                {
                    float d = new Vector2(p.x - q.x, p.z - q.z).sqrMagnitude;
                    if (d > widest)
                    {
                        widest = d;
                        a = p;
                        b = q;
                    }
                }
            }

            Vector3 run = b - a;
            return Mathf.Atan2(run.z, run.x) * Mathf.Rad2Deg;
        }

        /// <summary>The middle of the lowest (or, with low false, the highest) grips: where an upright piece stands.</summary>
        public static Vector3 Edge(List<Vector3> grips, bool low)
        {
            if (grips == null || grips.Count == 0)
            {
                return Vector3.zero;
            }

            float y = grips[0].y;
            foreach (Vector3 p in grips)
            {
                y = low ? Mathf.Min(y, p.y) : Mathf.Max(y, p.y);
            }

            Vector3 sum = Vector3.zero;
            int n = 0;
            foreach (Vector3 p in grips)
            {
                if (Mathf.Abs(p.y - y) < 0.05f)
                {
                    sum += p;
                    n++;
                }
            }

            return sum / n;
        }
    }
}
