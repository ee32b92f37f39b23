using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    [HarmonyPatch]
    internal static partial class HearthFires
    {
        public static Synced<bool> AnyWood;
        public static Synced<bool> NeedLighting;
        public static Synced<bool> RefillCandles;

        /// <summary>Set on a fire's ZDO while it is lit.</summary>
        internal const string LitKey = "MP_Lit";

        /// <summary>How far another burning fire may stand and still light one.</summary>
        private const float LightReach = 5f;

        // The better wood and how many pieces of fuel one of it gives.
        private static readonly Dictionary<string, int> Woods = new Dictionary<string, int>
        {
            { "FineWood", 2 }, { "RoundLog", 2 }, { "ElderBark", 2 }, { "Coal", 2 }, { "YggdrasilWood", 3 }, { "Blackwood", 3 },
        };

        private static bool On(Synced<bool> setting) => setting != null && setting.Value;

        private static bool Built(Fireplace fire) => fire.GetComponent<Piece>() is Piece piece && piece.IsPlacedByPlayer();

        /// <summary>A fire players built that "Fires need lighting" keeps cold until it is lit: not one that is switched on and off, nor one in the Ashlands.</summary>
        private static bool Cold(Fireplace fire)
        {
            ZNetView view = fire.GetComponent<ZNetView>();
            return On(NeedLighting) && view != null && view.IsValid() && !fire.m_canTurnOff && Built(fire)
                && Heightmap.FindBiome(fire.transform.position) != Heightmap.Biome.AshLands && !view.GetZDO().GetBool(LitKey);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.IsBurning))]
        private static void StaysCold(Fireplace __instance, ref bool __result)
        {
            if (__result && Cold(__instance)) __result = false;
        }

        /// <summary>A fire that burnt out is no longer lit; one that burns while fires need no lighting is.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.UpdateFireplace))]
        private static void BurntOut(Fireplace __instance)
        {
            ZNetView view = __instance.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            bool lit = __instance.GetFuel() > 0f && (view.GetZDO().GetBool(LitKey) || !On(NeedLighting));
            if (lit != view.GetZDO().GetBool(LitKey)) view.GetZDO().Set(LitKey, lit);
        }

        /// <summary>
        /// A candle players built takes fuel like a torch while "Refill candles" is on; the state puts it back after.
        /// </summary>
        private static bool Refillable(Fireplace fire)
        {
            if (!On(RefillCandles) || fire.m_canRefill || !Built(fire)) return false;
            fire.m_canRefill = true;
            return true;
        }

        /// <summary>
        /// Use on a cold fire that holds fuel lights it: with a torch in hand, another fire burning close by, or a flint
        /// from the bag, which it uses up. With none of them it says what it needs, and use goes on the game's way.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.Interact))]
        private static bool Light(Fireplace __instance, Humanoid user, bool hold, ref bool __result, out bool __state)
        {
            __state = Refillable(__instance);
            if (hold || !Cold(__instance) || __instance.GetFuel() <= 0f) return true;
            Inventory bag = user.GetInventory();
            ItemDrop.ItemData flint = bag.GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "Flint");
            bool torch = bag.GetAllItems().Any(i => i.m_equipped && i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch);
            bool fire = !torch && UnityEngine.Object.FindObjectsOfType<Fireplace>().Any(f => f != __instance && f.IsBurning()
                && Vector3.Distance(f.transform.position, __instance.transform.position) <= LightReach);
            if (!torch && !fire && flint == null)
            {
                user.Message(MessageHud.MessageType.Center, Loc.T("hearth_fire_cold"));
                return true;
            }
            if (!torch && !fire) bag.RemoveItem(flint, 1);
            ZNetView view = __instance.GetComponent<ZNetView>();
            if (!view.IsOwner()) view.ClaimOwnership();
            view.GetZDO().Set(LitKey, true);
            user.Message(MessageHud.MessageType.Center, Loc.T("hearth_fire_lit"));
            __result = true;
            return false;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.Interact))]
        private static void LightDone(Fireplace __instance, bool __state)
        {
            if (__state) __instance.m_canRefill = false;
        }

        /// <summary>
        /// Fine wood, core wood, elder bark, yggdrasil wood, blackwood or coal used from the hotbar on a fire that takes
        /// wood goes in as two or three pieces of fuel, each up to the fire's most.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.UseItem))]
        private static bool BetterWood(Fireplace __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result, out bool __state)
        {
            __state = Refillable(__instance);
            if (!On(AnyWood) || item?.m_dropPrefab == null || __instance.m_fuelItem == null || __instance.m_fuelItem.gameObject.name != "Wood"
                || !Woods.TryGetValue(item.m_dropPrefab.name, out int pieces)) return true;
            ZNetView view = __instance.GetComponent<ZNetView>();
            __result = view != null && view.IsValid() && __instance.m_canRefill && __instance.GetFuel() <= __instance.m_maxFuel - 1f;
            if (!__result) return false;
            user.GetInventory().RemoveItem(item, 1);
            for (int i = 0; i < pieces; i++) view.InvokeRPC("RPC_AddFuel");
            return false;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.UseItem))]
        private static void BetterWoodDone(Fireplace __instance, bool __state)
        {
            if (__state) __instance.m_canRefill = false;
        }
    }
}
