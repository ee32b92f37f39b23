/*
 * Overrides the slot grid of a few known containers. Apply turns the container's prefab name into
 * one size setting, and if that setting's text parses it writes the columns and rows into m_width
 * and m_height. Parse lowercases the text, splits it on x and clamps both numbers to 1 through 32,
 * so "40x0" becomes 32 by 1. An unknown prefab, a missing setting or unreadable text leaves the
 * container as it was.
 */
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
    /// Chests, carts and ships hold as many slots as their size settings say ("8x4" is 8 columns by 4
    /// rows; empty keeps the game's own), set before the container makes its inventory.
    /// </summary>
    internal static partial class ContainerSizes
    {
        /// <summary>
        /// One setting per supported prefab; Value is read on every Apply, so a change reaches the
        /// next container that calls it.
        /// </summary>
        public static Synced<string> WoodChest, PersonalChest, BlackMetalChest, Barrel, Cart, Karve, Longship, Drakkar;

        public static void Apply(Container instance)
        {
            if (instance == null) return;
            // The switch matches the prefab name, not the instance's own object name.
            Synced<string> setting = SettingFor(Utils.GetPrefabName(instance.gameObject));
            if (setting == null || !Parse(setting.Value, out int width, out int height)) return;
            instance.m_width = width;
            instance.m_height = height;
        }

        private static Synced<string> SettingFor(string prefab)
        {
            switch (prefab)
            {
                case "piece_chest_wood": return WoodChest;
                case "piece_chest_private": return PersonalChest;
                case "piece_chest_blackmetal": return BlackMetalChest;
                case "piece_chest_barrel": return Barrel;
                case "Cart": return Cart;
                case "Karve": return Karve;
                case "VikingShip": return Longship;
                case "VikingShip_Ashlands": return Drakkar;
                default: return null;
            }
        }

        /// <summary>"columns x rows", each 1 to 32.</summary>
        internal static bool Parse(string size, out int width, out int height)
        {
            // Both outs are set first so every early false return still assigns them.
            width = height = 0;
            if (string.IsNullOrWhiteSpace(size)) return false;
            // Lowercasing lets "8X4" split like "8x4"; "8x4x2" gives three parts and is refused.
            string[] parts = size.ToLowerInvariant().Split('x');
            // Trim lets "8 x 4" parse, while "8,4" or "x4" fails and the container keeps its size.
            if (parts.Length != 2 || !int.TryParse(parts[0].Trim(), out width) || !int.TryParse(parts[1].Trim(), out height)) return false;
            width = Mathf.Clamp(width, 1, 32);
            height = Mathf.Clamp(height, 1, 32);
            return true;
        }
    }
}
