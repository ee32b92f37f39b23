using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>Gamepad and keyboard use of the mod's windows: the window that has focus, Cancel, and what is read out.</summary>
    internal static class ControllerUi
    {
        /// <summary>The window (or card) that last asked for focus.</summary>
        internal static GameObject Focused { get; private set; }
        /// <summary>The last text announced for a screen reader.</summary>
        internal static string LastAnnounced { get; private set; }

        public static void Focus(GameObject panel)
        {
            Focused = panel;
        }

        /// <summary>Escape on the keyboard, or the pad's B button.</summary>
        public static bool CancelPressed()
        {
            return Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.JoystickButton1);
        }

        public static void Announce(string text, bool interrupt)
        {
            if (string.IsNullOrEmpty(text) || (!interrupt && text == LastAnnounced)) return;
            LastAnnounced = text;
            Plugin.Detail("Announce: " + text);
        }
    }
}
