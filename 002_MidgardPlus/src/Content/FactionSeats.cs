using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>A faction's seat: the capital it holds, as the village list last told this player.</summary>
    internal static partial class FactionSeats
    {
        /// <summary>The faction card's line naming its seat; empty while it holds no capital this player has heard of.</summary>
        public static string SeatLine(int f)
        {
            if (!FactionBook.Valid(f))
            {
                return "";
            }
            foreach (VillageLife.Known known in VillageLife.HeardNow)
            {
                if (known.Capital && known.Clan == f)
                {
                    return Loc.T("factions_panel_seat", VillageLore.NameOf(known.Centre, known.Start));
                }
            }
            return "";
        }
    }
}
