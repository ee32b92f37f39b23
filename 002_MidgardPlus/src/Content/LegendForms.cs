using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// Shaped legendaries: a legend with a <see cref="LegendForm"/> changes between its plain and its greater
    /// form on a touch of the form key ("Legendary form key") while it is in hand. The greater form cuts its
    /// own crescent; every turn is heard by the powers that listen (<see cref="Turned"/>).
    /// </summary>
    internal static partial class LegendForms
    {
        private static readonly HashSet<ItemDrop.ItemData.SharedData> Shaped = new HashSet<ItemDrop.ItemData.SharedData>();

        /// <summary>Whether the legend in hand has taken its greater form.</summary>
        public static bool Greater;

        public static event Action<Player, Legend, ItemDrop.ItemData> Turned;

        public static ConfigEntry<KeyboardShortcut> TurnKey;

        /// <summary>The crescent the legend cuts in its present form: the greater form's own while it is taken, else its plain one.</summary>
        public static LegendSlash Cutting(Legend legend)
        {
            if (legend == null)
            {
                return null;
            }
            if (Greater && legend.Form != null && legend.Form.Slash != null && legend.Form.Slash.Made != null)
            {
                return legend.Form.Slash;
            }
            return legend.Slash;
        }

        /// <summary>Makes the item a shaped one; false when the legend has no form to take.</summary>
        public static bool Setup(Legend legend, ItemDrop.ItemData.SharedData shared)
        {
            if (legend == null || legend.Form == null || shared == null)
            {
                return false;
            }
            Shaped.Add(shared);
            return true;
        }

        /// <summary>A touch of the form key with a shaped legend in hand turns it; putting it away leaves the plain form.</summary>
        public static void Tick()
        {
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData item = player != null ? player.GetCurrentWeapon() : null;
            Legend legend = item != null && Shaped.Contains(item.m_shared) ? SupporterLegendaries.Of(item) : null;
            if (legend == null)
            {
                Greater = false;
                return;
            }
            if (TurnKey == null || player.IsDead() || LegendKit.Busy(player) || !Shortcuts.Down(TurnKey.Value)
                || !LegendWaking.Lets(legend, "form_switch"))
            {
                return;
            }
            Greater = !Greater;
            Plugin.Detail("Supporter legendaries: " + legend.Prefab + " turned to its " + (Greater ? "greater" : "plain") + " form.");
            Turned?.Invoke(player, legend, item);
        }
    }
}
