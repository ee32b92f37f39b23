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

        public static ItemManager Instance => CustomRegistry.Instance(ref _instance, m => m.RegisterAll);

        public static event Action OnItemsRegistered;

        public bool AddItem(CustomItem item) =>
            CustomRegistry.Add(_items, item, item?.ItemDrop != null, i => i.ItemPrefab.name, Register, () => OnItemsRegistered?.Invoke());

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
                recipe.m_resources = CustomRegistry.Resources(custom.Config.Requirements);
                CustomRegistry.SetStation(ref recipe.m_craftingStation, custom.Config.CraftingStation);
                if (!db.m_recipes.Contains(recipe)) db.m_recipes.Add(recipe);
            }
            db.UpdateRegisters();
        }
    }
}
