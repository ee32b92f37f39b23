using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>Where the station queue page meets the game: the queue key on the station you look at opens it, and it follows you each frame.</summary>
    [HarmonyPatch]
    internal static class StationQueuePatches
    {
        [HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.Update))]
        private static void QueueKey(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            StationQueuePanel.Tick();
            if (!StationQueue.On || StationQueue.Key == null || !Shortcuts.Down(StationQueue.Key.Value) || Ui.Busy()) return;
            GameObject hovered = __instance.GetHoverObject();
            if (hovered == null) return;
            Component station = (Component)hovered.GetComponentInParent<Smelter>() ?? (Component)hovered.GetComponentInParent<CookingStation>() ?? hovered.GetComponentInParent<Fermenter>();
            if (station != null) StationQueuePanel.Open(station, station.GetComponentInParent<ZNetView>());
        }
    }
}
