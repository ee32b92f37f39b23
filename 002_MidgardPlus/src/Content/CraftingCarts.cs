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
    /// Crafting carts: with "Crafting carts" on, a player pulling a cart crafts and builds from its
    /// load as from their own bag.
    /// </summary>
    internal static partial class CraftingCarts
    {
        public static Synced<bool> Enabled;

        /// <summary>The load of the cart the player pulls, or null (none, or the setting is off).</summary>
        public static Container HoldFor(Player localPlayer)
        {
            if (localPlayer == null || Enabled == null || !Enabled.Value) return null;
            foreach (Vagon cart in UnityEngine.Object.FindObjectsOfType<Vagon>())
            {
                if (cart == null || !cart.IsAttached(localPlayer)) continue;
                Container load = cart.GetComponentInChildren<Container>();
                if (load != null) return load;
            }
            return null;
        }
    }
}
