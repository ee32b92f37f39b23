using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    [HarmonyPatch]
    internal static partial class BuildGuard
    {
        public static Synced<bool> BoatsUnhurt;
        public static Synced<bool> BoatsWaterproof;
        public static Synced<bool> CartsUnhurt;
        public static Synced<bool> CartsWaterproof;
        public static Synced<bool> FiresOnWood;
        public static Synced<string> Pieces;

        // The campfire and the bonfire, the fires "Fires on wooden floors" lets stand on wood.
        private static readonly string[] WoodFires = { "fire_pit", "bonfire" };

        private static bool On(Synced<bool> setting) => setting != null && setting.Value;

        /// <summary>A boat or a cart that its "take no water damage" setting keeps from wearing down while wet.</summary>
        public static bool SparesWetWear(WearNTear wear)
        {
            if (wear == null) return false;
            if (BoatsWaterproof != null && BoatsWaterproof.Value && wear.GetComponent<Ship>() != null) return true;
            return CartsWaterproof != null && CartsWaterproof.Value && wear.GetComponent<Vagon>() != null;
        }

        /// <summary>
        /// Whether the piece shrugs the hit off. A boat or a cart follows its own settings (a knock of the water is
        /// a hit of type Water; a cart's knock in the water is any hit with nobody behind it); a piece a player built
        /// follows "Protect built pieces from", by who struck: a player, a creature (anything else with a body) or
        /// nothing at all. Taking a piece down with the hammer and wear are no hits, so they never come here.
        /// </summary>
        internal static bool Refuses(WearNTear wear, HitData hit)
        {
            Character attacker = hit.GetAttacker();
            Piece piece = wear.GetComponent<Piece>();
            if (wear.GetComponent<Ship>() != null || wear.GetComponent<Vagon>() != null)
            {
                // The game builds every boat and cart a player makes as a piece; one with no piece counts as built.
                if (piece != null && !piece.IsPlacedByPlayer()) return false;
                if (wear.GetComponent<Ship>() != null)
                    return On(BoatsUnhurt) || On(BoatsWaterproof) && hit.m_hitType == HitData.HitType.Water;
                return On(CartsUnhurt) || On(CartsWaterproof) && attacker == null && InWater(wear);
            }
            if (piece == null || !piece.IsPlacedByPlayer()) return false;
            switch (Pieces?.Value)
            {
                case "Everything": return true;
                case "Creatures": return attacker != null && !attacker.IsPlayer();
                case "Players": return attacker != null && attacker.IsPlayer();
                case "Creatures and players": return attacker != null;
                default: return false;
            }
        }

        /// <summary>The cart stands in water, floating or sunk: its lowest point is under the water's surface.</summary>
        private static bool InWater(WearNTear wear)
        {
            Collider body = wear.GetComponentInChildren<Collider>();
            float bottom = body != null ? body.bounds.min.y : wear.transform.position.y;
            return bottom < Floating.GetLiquidLevel(wear.transform.position, 1f, LiquidType.Water);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
        private static bool Guard(WearNTear __instance, HitData hit) => hit == null || !Refuses(__instance, hit);

        /// <summary>While the ghost of a campfire or bonfire is judged, it may stand on wood when the setting is on.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
        private static void FireOnWood(Player __instance, out Piece __state)
        {
            Piece piece = __instance.GetSelectedPiece();
            __state = On(FiresOnWood) && piece != null && piece.m_notOnWood && Array.IndexOf(WoodFires, piece.gameObject.name) >= 0 ? piece : null;
            if (__state != null) __state.m_notOnWood = false;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
        private static void FireOnWoodDone(Piece __state)
        {
            if (__state != null) __state.m_notOnWood = true;
        }
    }
}
