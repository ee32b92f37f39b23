using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using UnityEngine.UI;

namespace MidgardPlus.Content
{
    /// <summary>
    /// A search box over the recipe list at every station ("Crafting search"): typing keeps only the
    /// recipes whose item name holds the text, closing the window clears it, and keys typed into the
    /// box go to no game control.
    /// </summary>
    internal static partial class CraftSearch
    {
        internal const string FieldName = "MP_CraftSearch";

        public static Synced<bool> Enabled;

        private static InputField _field;
        private static InventoryGui _gui;

        /// <summary>The search box has the keyboard.</summary>
        public static bool Typing => _field != null && _field.isFocused && _field.gameObject.activeInHierarchy;

        /// <summary>The text searched for, or empty.</summary>
        internal static string Text => _field != null ? _field.text : "";

        /// <summary>Puts the search box on the recipe list once; a changed text lists again.</summary>
        public static void Ensure(InventoryGui instance)
        {
            bool on = Enabled != null && Enabled.Value;
            if (_field != null && _gui == instance)
            {
                _field.gameObject.SetActive(on);
                return;
            }
            if (!on || instance == null) return;
            GameObject box = new GameObject(FieldName, typeof(RectTransform));
            box.transform.SetParent(instance.transform, false);
            _field = box.AddComponent<InputField>();
            _field.characterLimit = 40;
            _gui = instance;
            InventoryGui gui = instance;
            _field.onValueChanged.AddListener(_ => gui.UpdateRecipeList());
        }

        /// <summary>Keeps only the recipes whose item, in the player's language, holds the text.</summary>
        public static void Filter(InventoryGui instance)
        {
            if (instance == null || Enabled == null || !Enabled.Value) return;
            string wanted = Text.Trim();
            if (wanted.Length == 0) return;
            instance.m_availableRecipes.RemoveAll(recipe => !Matches(recipe, wanted));
        }

        /// <summary>The window closed: the search starts empty next time.</summary>
        public static void Closed()
        {
            if (_field == null) return;
            _field.isFocused = false;
            if (_field.text.Length > 0) _field.text = "";
        }

        private static bool Matches(Recipe recipe, string wanted)
        {
            if (recipe == null || recipe.m_item == null) return false;
            string name = recipe.m_item.m_itemData.m_shared.m_name;
            string shown = Localization.instance != null ? Localization.instance.Localize(name) : name;
            return shown.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0
                || recipe.m_item.gameObject.name.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
