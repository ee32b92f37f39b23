using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// Wards guarding what stands inside them, for players the ward does not let in (party, guild and guild wards
    /// count as access, as everywhere): "Wards guard portals" keeps them from stepping through a portal; "Wards guard
    /// stations and beds" keeps them from using crafting stations, feeding or emptying smelters (kilns, furnaces,
    /// windmills and spinning wheels are smelters), cooking stations and ovens, and beds, save what they built
    /// themselves; "Wards guard crops" keeps them from picking anything pickable.
    /// </summary>
    internal static partial class WardGuard
    {
        [HarmonyPrefix, HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Teleport))]
        private static bool Portal(TeleportWorld __instance, Player player) => !On(Portals) || Lets(__instance.transform.position, player);

        [HarmonyPrefix, HarmonyPatch(typeof(Player), nameof(Player.Interact))]
        private static bool Use(Player __instance, GameObject go) => Station(go, __instance);

        [HarmonyPrefix, HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
        private static bool Feed(Humanoid __instance, bool fromInventoryGui) => fromInventoryGui || !(__instance is Player player) || Station(player.GetHoverObject(), player);

        [HarmonyPrefix, HarmonyPatch(typeof(Pickable), nameof(Pickable.Interact))]
        private static bool Pick(Pickable __instance, Humanoid character, ref bool __result)
        {
            if (!On(Crops) || !(character is Player player) || Lets(__instance.transform.position, player)) return true;
            __result = false;
            return false;
        }

        private static bool On(Synced<bool> setting) => setting != null && setting.Value;

        /// <summary>Whether the player may use what they look at: anything but a guarded station, one they built, or where the wards let them.</summary>
        private static bool Station(GameObject go, Player player)
        {
            if (!On(Stations) || go == null || player != Player.m_localPlayer) return true;
            Component station = (Component)go.GetComponentInParent<CraftingStation>() ?? (Component)go.GetComponentInParent<Smelter>()
                ?? (Component)go.GetComponentInParent<CookingStation>() ?? go.GetComponentInParent<Bed>();
            if (station == null) return true;
            Piece piece = station.GetComponent<Piece>();
            return piece != null && piece.GetCreator() == player.GetPlayerID() || Lets(station.transform.position, player);
        }

        /// <summary>Whether the local player may act at the point; a refusal is told.</summary>
        private static bool Lets(Vector3 point, Player player)
        {
            if (player != Player.m_localPlayer || PrivateArea.CheckAccess(point)) return true;
            player.Message(MessageHud.MessageType.Center, "$msg_privatezone");
            return false;
        }
    }
}
