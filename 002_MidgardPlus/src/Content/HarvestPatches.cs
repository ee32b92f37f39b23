/*
 * Hooks the game with Harmony so the bulk harvest code runs at four points: before a player
 * interacts, before and after each Pickable interaction, and after each player update. The prefix
 * on Pickable.Interact returns a Replanting value through __state, and Harmony hands that same
 * value to the postfix of the same call, so every BeforePick is paired with its AfterPick.
 */
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>Where bulk harvest and replant meet the game: the player's use, each pick, and the replant key.</summary>
    [HarmonyPatch]
    internal static class HarvestPatches
    {
        [HarmonyPrefix, HarmonyPatch(typeof(Player), nameof(Player.Interact))]
        private static void PickRoundIt(Player __instance, GameObject go, bool hold, bool alt)
        {
            Harvest.BeforeInteract(__instance, go, hold, alt);
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Pickable), nameof(Pickable.Interact))]
        private static void NoteThePick(Pickable __instance, Humanoid character, out Harvest.Replanting __state)
        {
            __state = Harvest.BeforePick(__instance, character);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Pickable), nameof(Pickable.Interact))]
        private static void SowItAgain(Pickable __instance, Harvest.Replanting __state)
        {
            Harvest.AfterPick(__instance, __state);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.Update))]
        private static void ReplantKey(Player __instance)
        {
            // Only the local player's update drives the replant key; other players' objects never
            // call Tick.
            if (__instance == Player.m_localPlayer) Harvest.Tick(__instance);
        }
    }
}
