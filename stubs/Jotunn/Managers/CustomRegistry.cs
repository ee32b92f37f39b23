// Stand-in helper with no Jotunn counterpart: what ItemManager and PieceManager share (their one instance,
// hooked to the game's prefabs; adding custom content by name; a config's ingredients and crafting station).
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;

namespace Jotunn.Managers
{
    internal static class CustomRegistry
    {
        /// <summary>The manager's one instance, made on first use and hooked to register its content once the game's prefabs exist.</summary>
        internal static T Instance<T>(ref T instance, Func<T, Action> registerAll) where T : class, new()
        {
            if (instance == null)
            {
                instance = new T();
                PrefabManager.OnVanillaPrefabsAvailable += registerAll(instance);
            }
            return instance;
        }

        /// <summary>Adds custom content; false when it is incomplete or one of that name was added before. With the game's
        /// prefabs already there it is registered at once and <paramref name="registered"/> follows.</summary>
        internal static bool Add<T>(List<T> list, T custom, bool complete, Func<T, string> name, Action<T> register, Action registered)
        {
            if (!complete || list.Any(c => name(c) == name(custom))) return false;
            list.Add(custom);
            if (ObjectDB.instance != null && ZNetScene.instance != null)
            {
                register(custom);
                registered();
            }
            return true;
        }

        /// <summary>The game's requirements for a config's ingredients, leaving out those whose item is unknown.</summary>
        internal static Piece.Requirement[] Resources(RequirementConfig[] requirements) =>
            requirements.Select(r => r.GetRequirement()).Where(r => r != null).ToArray();

        /// <summary>Sets the station to the prefab of that name (null when it is no station); an empty name leaves it.</summary>
        internal static void SetStation(ref CraftingStation station, string name)
        {
            if (!string.IsNullOrEmpty(name))
                station = PrefabManager.Instance.GetPrefab(name)?.GetComponent<CraftingStation>();
        }
    }
}
