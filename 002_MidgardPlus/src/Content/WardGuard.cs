using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// Wards guarding more: "Monster damage in wards" softens monsters' hits on building pieces inside an active ward
    /// (players, tames, fire and the weather untouched), and "Wards guard boats and carts" keeps those the ward does not
    /// let in from steering a boat or hitching to a cart inside it, their own excepted.
    /// </summary>
    [HarmonyPatch]
    internal static partial class WardGuard
    {
        public static Synced<bool> Crops;
        public static Synced<float> MonsterDamage;
        public static Synced<bool> Portals;
        public static Synced<bool> Rides;
        public static Synced<bool> Stations;

        [HarmonyPrefix, HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
        private static void Soften(WearNTear __instance, HitData hit)
        {
            if (MonsterDamage == null || MonsterDamage.Value >= 1f || hit == null || __instance.GetComponent<Piece>() == null) return;
            Character attacker = hit.GetAttacker();
            if (attacker == null || attacker.IsPlayer() || attacker.IsTamed()) return;
            if (PrivateArea.InsideFactionArea(__instance.transform.position, Character.Faction.Players)) hit.ApplyModifier(MonsterDamage.Value);
        }

        [HarmonyPrefix, HarmonyPatch(typeof(ShipControlls), nameof(ShipControlls.Interact))]
        private static bool Steer(ShipControlls __instance, Humanoid character, ref bool __result)
        {
            bool holding = character is Player player && __instance.m_ship != null && player.m_controlledShip == __instance.m_ship;
            return holding || __instance.m_ship == null || MayTake(__instance.m_ship.gameObject, character, ref __result);
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Vagon), nameof(Vagon.Interact))]
        private static bool Hitch(Vagon __instance, Humanoid character, ref bool __result)
        {
            return __instance.IsAttached(character) || MayTake(__instance.gameObject, character, ref __result);
        }

        /// <summary>Whether the player may take the boat or cart: their own, or where the wards let them act.</summary>
        private static bool MayTake(GameObject ride, Humanoid who, ref bool result)
        {
            if (Rides == null || !Rides.Value || !(who is Player player)) return true;
            Piece piece = ride.GetComponent<Piece>();
            if (piece != null && piece.GetCreator() == player.GetPlayerID() || PrivateArea.CheckAccess(ride.transform.position, 0f, true)) return true;
            result = false;
            return false;
        }
    }
}
