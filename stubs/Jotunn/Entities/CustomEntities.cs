// Stand-in for Jotunn's Jotunn.Entities custom content: a custom prefab, piece, item and status effect, each
// wrapping the game object it adds with its config.
using System;
using Jotunn.Configs;
using UnityEngine;

namespace Jotunn.Entities
{
    public partial class CustomPrefab
    {
        public GameObject Prefab { get; }
        public bool FixReference { get; }

        public CustomPrefab(GameObject prefab, bool fixReference)
        {
            Prefab = prefab;
            FixReference = fixReference;
        }
    }

    public partial class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public PieceConfig Config { get; }
        public string PieceTable => Config?.PieceTable;
        public bool FixReference { get; }

        public CustomPiece(GameObject prefab, bool fixReference, PieceConfig config)
        {
            PiecePrefab = prefab;
            FixReference = fixReference;
            Config = config ?? new PieceConfig();
            Piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            // Only the name, description and icon of the config reach the Piece here, while
            // Jotunn's PieceConfig.Apply also sets the requirements, crafting station and
            // category.
            if (Piece == null) return;
            if (!string.IsNullOrEmpty(Config.Name)) Piece.m_name = Config.Name;
            if (Config.Description != null) Piece.m_description = Config.Description;
            if (Config.Icon != null) Piece.m_icon = Config.Icon;
        }
    }

    public partial class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public ItemConfig Config { get; }
        public CustomRecipe Recipe { get; }
        public bool FixReference { get; }

        public CustomItem(GameObject prefab, bool fixReference, ItemConfig config)
        {
            ItemPrefab = prefab;
            FixReference = fixReference;
            Config = config ?? new ItemConfig();
            ItemDrop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (ItemDrop == null) return;
            if (Config.Requirements != null && Config.Requirements.Length > 0)
            {
                Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.name = "Recipe_" + prefab.name;
                recipe.m_item = ItemDrop;
                recipe.m_amount = Config.Amount;
                recipe.m_minStationLevel = Config.MinStationLevel;
                Recipe = new CustomRecipe(recipe, true, true);
            }
            if (!string.IsNullOrEmpty(Config.Name)) ItemDrop.m_itemData.m_shared.m_name = Config.Name;
            if (Config.Description != null) ItemDrop.m_itemData.m_shared.m_description = Config.Description;
        }
    }

    public partial class CustomRecipe
    {
        public Recipe Recipe { get; }
        public bool FixReference { get; }
        public bool FixRequirementReferences { get; }

        public CustomRecipe(Recipe recipe, bool fixReference, bool fixRequirementReferences)
        {
            Recipe = recipe;
            FixReference = fixReference;
            FixRequirementReferences = fixRequirementReferences;
        }
    }

    public partial class CustomStatusEffect
    {
        public StatusEffect StatusEffect { get; }
        public bool FixReference { get; }

        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference)
        {
            StatusEffect = statusEffect;
            FixReference = fixReference;
        }
    }
}
