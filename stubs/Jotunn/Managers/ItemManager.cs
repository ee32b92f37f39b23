// Stand-in for Jotunn's Jotunn.Managers.ItemManager: custom items join ObjectDB (with a recipe from their config)
// and custom status effects join its list, once the game's prefabs exist; OnItemsRegistered follows.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public partial class ItemManager
    {
        private static ItemManager _instance;
        private readonly List<CustomItem> _items = new List<CustomItem>();
        private readonly List<CustomStatusEffect> _effects = new List<CustomStatusEffect>();

        public static ItemManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new ItemManager();
                    PrefabManager.OnVanillaPrefabsAvailable += _instance.RegisterAll;
                }
                return _instance;
            }
        }

        public static event Action OnItemsRegistered;

        public bool AddItem(CustomItem item)
        {
            if (item?.ItemDrop == null || _items.Any(i => i.ItemPrefab.name == item.ItemPrefab.name)) return false;
            _items.Add(item);
            if (ObjectDB.instance != null && ZNetScene.instance != null)
            {
                Register(item);
                OnItemsRegistered?.Invoke();
            }
            return true;
        }

        public bool AddStatusEffect(CustomStatusEffect effect)
        {
            if (effect?.StatusEffect == null || _effects.Any(e => e.StatusEffect.name == effect.StatusEffect.name)) return false;
            _effects.Add(effect);
            if (ObjectDB.instance != null && !ObjectDB.instance.m_StatusEffects.Contains(effect.StatusEffect))
                ObjectDB.instance.m_StatusEffects.Add(effect.StatusEffect);
            return true;
        }

        private void RegisterAll()
        {
            foreach (CustomItem item in _items) Register(item);
            foreach (CustomStatusEffect effect in _effects)
                if (!ObjectDB.instance.m_StatusEffects.Contains(effect.StatusEffect)) ObjectDB.instance.m_StatusEffects.Add(effect.StatusEffect);
            OnItemsRegistered?.Invoke();
        }

        private static void Register(CustomItem custom)
        {
            ObjectDB db = ObjectDB.instance;
            PrefabManager.Register(custom.ItemPrefab);
            if (!db.m_items.Contains(custom.ItemPrefab)) db.m_items.Add(custom.ItemPrefab);
            if (custom.Recipe?.Recipe != null)
            {
                Recipe recipe = custom.Recipe.Recipe;
                recipe.m_resources = custom.Config.Requirements.Select(r => r.GetRequirement()).Where(r => r != null).ToArray();
                if (!string.IsNullOrEmpty(custom.Config.CraftingStation))
                    recipe.m_craftingStation = PrefabManager.Instance.GetPrefab(custom.Config.CraftingStation)?.GetComponent<CraftingStation>();
                if (!db.m_recipes.Contains(recipe)) db.m_recipes.Add(recipe);
            }
            db.UpdateRegisters();
        }
    }
}
