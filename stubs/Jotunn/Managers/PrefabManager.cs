// Stand-in for Jotunn's Jotunn.Managers.PrefabManager: custom prefabs by name, clones of existing prefabs, and
// the event that the game's own prefabs now exist (raised once for each new ZNetScene with an ObjectDB beside it).
using System;
using System.Collections.Generic;
using System.Reflection;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public partial class PrefabManager
    {
        private static PrefabManager _instance;
        private static ZNetScene _announcedFor;
        private readonly Dictionary<string, CustomPrefab> _prefabs = new Dictionary<string, CustomPrefab>();
        private GameObject _holder;

        public static PrefabManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new PrefabManager();
                    Engine.BeforeUpdate += Watch;
                }
                return _instance;
            }
        }

        /// <summary>Raised once the game's prefabs are loaded: each time a new ZNetScene and ObjectDB exist.</summary>
        public static event Action OnVanillaPrefabsAvailable
        {
            add { _ = Instance; _vanilla += value; }
            remove { _vanilla -= value; }
        }
        private static event Action _vanilla;

        private static void Watch()
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || ObjectDB.instance == null || scene == _announcedFor) return;
            _announcedFor = scene;
            foreach (CustomPrefab custom in Instance._prefabs.Values) Register(custom.Prefab);
            _vanilla?.Invoke();
        }

        /// <summary>Adds a custom prefab; it joins the current ZNetScene and every later one.</summary>
        public void AddPrefab(CustomPrefab prefab)
        {
            if (prefab?.Prefab == null) return;
            _prefabs[prefab.Prefab.name] = prefab;
            Register(prefab.Prefab);
        }

        public void AddPrefab(GameObject prefab) => AddPrefab(new CustomPrefab(prefab, false));

        /// <summary>A custom prefab, else the game's network prefab, else its item prefab, by name.</summary>
        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (_prefabs.TryGetValue(name, out CustomPrefab custom) && custom.Prefab != null) return custom.Prefab;
            GameObject found = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (found == null && ObjectDB.instance != null) found = ObjectDB.instance.GetItemPrefab(name);
            return found;
        }

        /// <summary>A copy of the named prefab under a new name, kept inactive out of the world; null when the base is unknown.</summary>
        public GameObject CreateClonedPrefab(string name, string baseName) => CreateClonedPrefab(name, GetPrefab(baseName));

        public GameObject CreateClonedPrefab(string name, GameObject prefab)
        {
            if (prefab == null || string.IsNullOrEmpty(name)) return null;
            if (_holder == null)
            {
                _holder = new GameObject("JotunnPrefabs");
                _holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_holder);
            }
            GameObject clone = UnityEngine.Object.Instantiate(prefab, _holder.transform);
            clone.name = name;
            return clone;
        }

        internal static void Register(GameObject prefab)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || prefab == null) return;
            if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
            FieldInfo named = typeof(ZNetScene).GetField("m_namedPrefabs", BindingFlags.Instance | BindingFlags.NonPublic);
            if (named?.GetValue(scene) is Dictionary<int, GameObject> byHash) byHash[prefab.name.GetStableHashCode()] = prefab;
        }
    }
}
