using BepInEx.Configuration;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>Reads a key setting: the main key with all its modifiers; a key of None is never pressed.</summary>
    public static class Shortcuts
    {
        /// <summary>The main key went down this frame with every modifier held.</summary>
        public static bool Down(KeyboardShortcut shortcut)
        {
            if (shortcut.MainKey == KeyCode.None || !Input.GetKeyDown(shortcut.MainKey)) return false;
            return ModifiersHeld(shortcut);
        }

        /// <summary>The main key is held with every modifier held.</summary>
        public static bool Held(KeyboardShortcut shortcut)
        {
            if (shortcut.MainKey == KeyCode.None || !Input.GetKey(shortcut.MainKey)) return false;
            return ModifiersHeld(shortcut);
        }

        private static bool ModifiersHeld(KeyboardShortcut shortcut)
        {
            if (shortcut.Modifiers == null) return true;
            foreach (KeyCode modifier in shortcut.Modifiers)
                if (!Input.GetKey(modifier)) return false;
            return true;
        }
    }
}
