using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>The diplomacy window: the player's standing and treaties with each faction in play, and the offers to make.</summary>
    internal static partial class DiplomacyPanel
    {
        /// <summary>
        /// A colour for each faction id, 0 to 5: Hearthguard gold, the Ashen Host ember red, the Ulfhednar
        /// wolf grey, the Saekonungar sea blue and the Jotnar ice.
        /// </summary>
        public static Color[] Colours =
        {
            new Color(0.6f, 0.6f, 0.6f), new Color(0.95f, 0.78f, 0.35f), new Color(0.8f, 0.3f, 0.2f),
            new Color(0.62f, 0.66f, 0.72f), new Color(0.3f, 0.55f, 0.85f), new Color(0.72f, 0.9f, 0.95f),
        };

        /// <summary>Opens the window and asks the server for the player's rows; a faction given takes the focus.</summary>
        public static void Open(int faction)
        {
            if (!Diplomacy.On)
            {
                return;
            }
            AdminPanel.OpenDiplomacy(faction);
            Diplomacy.Ask();
        }

        /// <summary>The server's rows came: the open window shows them.</summary>
        internal static void Arrived()
        {
            AdminPanel.FillDiplomacy();
        }
    }
}
