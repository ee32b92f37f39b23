/*
 * After every Player.Update, and only for the local player, tidies the house chests when the tidy
 * shortcut is pressed, then shows a centre message with the count StorageRoutes.Tidy returned, or
 * a nothing-moved message when it is zero. It does nothing while house routes are off or the
 * shortcut setting is unset.
 */
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>The house-chest tidy, on its key.</summary>
    [HarmonyPatch]
    internal static class StorageRoutesPatches
    {
        [HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.Update))]
        private static void TidyKey(Player __instance)
        {
            if (!StorageRoutes.HouseOn || __instance != Player.m_localPlayer || Plugin.TidyHouseChestsKey == null) return;
            // Ignored while Ui.Busy or KeyActions.Typing is true, so the key does not fire from an
            // open menu or text field.
            if (!Shortcuts.Down(Plugin.TidyHouseChestsKey.Value) || Ui.Busy() || KeyActions.Typing()) return;
            int moved = StorageRoutes.Tidy(__instance);
            __instance.Message(MessageHud.MessageType.Center, moved > 0 ? Loc.T("stor_tidied", moved) : Loc.T("stor_tidy_nothing"));
        }
    }
}
