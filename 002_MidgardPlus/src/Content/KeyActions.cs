using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class KeyActions
    {
        /// <summary>The player is typing: the chat, the console or a text box has the keys.</summary>
        public static bool Typing()
        {
            return (Chat.instance != null && Chat.instance.HasFocus()) || global::Console.IsVisible() || TextInput.IsVisible();
        }
    }
}
