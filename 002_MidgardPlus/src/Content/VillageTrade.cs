/*
 * Counts a trader's shop trade toward the growth of the village it stands in. Prefixes on
 * StoreGui's BuyItem and SellItem store the local player's coin count in Harmony's __state, and
 * the matching postfix gets that count back. A trade counts only if the count has changed. On the
 * host, VillageLife.Traded gets the trader's position at once; a client sends that position to the
 * server under Rpc, and OnTraded passes it on there.
 */
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>A trade at a trader's shop helps the village it stands in to grow: a buy or a sale that went through.</summary>
    [HarmonyPatch]
    internal static class VillageTrade
    {
        /// <summary>
        /// Reads StoreGui's private m_trader field: the trader whose shop is open.
        /// </summary>
        private static readonly AccessTools.FieldRef<StoreGui, Trader> TraderOf = AccessTools.FieldRefAccess<StoreGui, Trader>("m_trader");

        /// <summary>A client tells the server where it traded.</summary>
        internal const string Rpc = "MidgardPlus_VillageTraded";

        /// <summary>The coins in the bag before the trade, so only one that moved them counts.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(StoreGui), "BuyItem")]
        private static void BeforeBuy(out int __state)
        {
            __state = Coins();
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(StoreGui), "BuyItem")]
        private static void AfterBuy(StoreGui __instance, int __state)
        {
            After(__instance, __state);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(StoreGui), "SellItem")]
        private static void BeforeSell(out int __state)
        {
            __state = Coins();
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(StoreGui), "SellItem")]
        private static void AfterSell(StoreGui __instance, int __state)
        {
            After(__instance, __state);
        }

        private static void After(StoreGui __instance, int __state)
        {
            Trader trader = TraderOf(__instance);
            // An unchanged coin count means the buy or sale did not go through, so it does not
            // count.
            if (trader == null || Coins() == __state)
            {
                return;
            }
            Vector3 at = trader.transform.position;
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                VillageLife.Traded(at);
            }
            else if (ZNet.instance != null && ZNet.instance.GetServerPeer() is ZNetPeer server && ZRoutedRpc.instance != null)
            {
                ZPackage where = new ZPackage();
                where.Write(at);
                ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, Rpc, where);
            }
        }

        /// <summary>Server: a client's trade near a village.</summary>
        internal static void OnTraded(long sender, ZPackage package)
        {
            if (ZNet.instance != null && ZNet.instance.IsServer() && package != null)
            {
                // The package holds just the one Vector3 that After writes.
                VillageLife.Traded(package.ReadVector3());
            }
        }

        private static int Coins()
        {
            Player player = Player.m_localPlayer;
            GameObject coins = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
            ItemDrop drop = coins != null ? coins.GetComponent<ItemDrop>() : null;
            // Coins are counted by the shared item name of the "Coins" prefab; with no local
            // player or prefab the count is 0.
            return player != null && drop != null ? player.GetInventory().CountItems(drop.m_itemData.m_shared.m_name) : 0;
        }
    }
}
