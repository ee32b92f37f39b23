using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>Whether the keyboard belongs to a window, so the mod's keys stay quiet.</summary>
    public static class Ui
    {
        /// <summary>True while a menu, the bag, the map, the console, the chat or a text box has the keyboard.</summary>
        public static bool Busy()
        {
            return InventoryGui.IsVisible() || Menu.IsVisible() || TextInput.IsVisible() || Minimap.IsOpen()
                   || global::Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus())
                   || AdminPanel.IsOpen() || CompanionStyler.IsOpen;
        }

        /// <summary>The orders the barracks window gives a companion, by number.</summary>
        public static class Barracks
        {
            public enum Kind
            {
                Follow = 1,
                HereWork = 2,
                BarracksSpot = 3,
                Rename = 4,
                Role = 5,
                Recall = 6,
                Dismiss = 7
            }
        }
    }
}
