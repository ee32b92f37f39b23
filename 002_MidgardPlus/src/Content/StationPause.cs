using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>A station's pause flag, kept on its ZDO ("MP_StationPaused"; the queue page switches it).</summary>
    internal static partial class StationPause
    {
        public static bool Paused(ZNetView view) => view != null && view.IsValid() && view.GetZDO().GetBool("MP_StationPaused", false);
    }
}
