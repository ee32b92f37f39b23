/*
 * Ticks the enchanting window after each Player.Update, for the local player only, while
 * enchanting is on or the window lingers. The first exception is logged, closes the window and
 * stops all later ticks.
 */
using HarmonyLib;
using BepInEx.Logging;

namespace MidgardPlus.Content;



[HarmonyPatch]
internal static class EnchantPanelPatches
{
    /// <summary>
    /// Set by the first failure and never cleared in this class.
    /// </summary>
    private static bool _failed;

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Player), "Update")]
    private static void Keep(Player __instance)
    {
        if(_failed || __instance != Player.m_localPlayer || !Enchanting.On && !EnchantPanel.Lingering)return;

        long mark = Timing.Begin();
        try
        {
            EnchantPanel.Tick();
        }
        catch(System.Exception failure)
        {
            _failed = true;
            Plugin.Log.LogError("The enchanting window tripped up and closed. The table still works with its keys, and this is only logged once. " + failure);
            EnchantPanel.Drop();
        }
        finally
        {
            // In finally so the frame's time is recorded even when the tick throws.
            Timing.Add(TickTiming, mark);
        }
    }

    private static readonly int TickTiming = Timing.Part("The enchanting window after Player.Update");
}
