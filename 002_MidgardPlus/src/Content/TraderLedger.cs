using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace MidgardPlus.Content
{
    /// <summary>
    /// Haldor, Hildir and the Bog Witch: extra goods on their shelves (some only once a boss has fallen), goods
    /// they already sell held back until a boss falls, what you sold kept for you to buy back for a while at what
    /// they paid, and a Mend button over the Sell button that mends your worn gear for coin. A boss counts once
    /// the world has beaten it. The village trader keeps its own stock.
    /// </summary>
    [HarmonyPatch]
    internal static partial class TraderLedger
    {
        public static Synced<string> BossLocks;
        public static Synced<int> BuybackMinutes;
        public static Synced<string> ExtraGoods;
        public static Synced<int> RepairCoins;

        private static readonly string[] Bosses = { "Eikthyr", "Elder", "Bonemass", "Moder", "Yagluth", "Queen", "Fader" };

        /// <summary>Something sold here this session, on the shelf of the trader it went to until it is bought back or its time is up.</summary>
        private sealed class Sold
        {
            internal Trader To;
            internal ItemDrop.ItemData Item;
            internal Trader.TradeItem Good;
            internal double Until;
            internal ZNet Session;
        }

        private static readonly List<Sold> Shelf = new List<Sold>();
        private static readonly AccessTools.FieldRef<StoreGui, Trader.TradeItem> Selected = AccessTools.FieldRefAccess<StoreGui, Trader.TradeItem>("m_selectedItem");
        private static readonly AccessTools.FieldRef<StoreGui, Trader> TraderOf = AccessTools.FieldRefAccess<StoreGui, Trader>("m_trader");

        /// <summary>A boss by its name, Eikthyr to Fader, or any game key as written.</summary>
        internal static bool Fallen(string boss)
        {
            int index = Array.FindIndex(Bosses, b => b.Equals(boss.Trim(), StringComparison.OrdinalIgnoreCase));
            return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(index >= 0 ? Sieges.BossKeys[index] : boss.Trim());
        }

        private static string CoinName() => ObjectDB.instance?.GetItemPrefab("Coins")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name ?? "$item_coins";

        private static double Now() => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Trader), "GetAvailableItems")]
        private static void Shelves(Trader __instance, List<Trader.TradeItem> __result)
        {
            string trader = Utils.GetPrefabName(__instance.gameObject);
            if (trader == Village.TraderName)
            {
                return;
            }
            foreach (string raw in (BossLocks?.Value ?? "").Split(','))
            {
                string[] lockOn = raw.Split(':');
                if (lockOn.Length == 2 && !Fallen(lockOn[1])) __result.RemoveAll(good => good.m_prefab != null && good.m_prefab.name.Equals(lockOn[0].Trim(), StringComparison.OrdinalIgnoreCase));
            }
            foreach (string raw in (ExtraGoods?.Value ?? "").Split(','))
            {
                string[] good = raw.Split(':');
                ItemDrop item = good.Length is 4 or 5 ? ObjectDB.instance?.GetItemPrefab(good[1].Trim())?.GetComponent<ItemDrop>() : null;
                if (item == null || !int.TryParse(good[2], out int stack) || !int.TryParse(good[3], out int price)) continue;
                if (!good[0].Trim().Equals("All", StringComparison.OrdinalIgnoreCase) && !good[0].Trim().Equals(trader, StringComparison.OrdinalIgnoreCase)) continue;
                if (good.Length == 5 && !Fallen(good[4])) continue;
                __result.Add(new Trader.TradeItem { m_prefab = item, m_stack = stack, m_price = price });
            }
            Shelf.RemoveAll(sold => sold.Session != ZNet.instance || sold.Until < Now() || BuybackMinutes == null || BuybackMinutes.Value <= 0);
            __result.AddRange(Shelf.Where(sold => sold.To == __instance).Select(sold => sold.Good));
        }

        /// <summary>The bag before a sale, so what left it and the coins it brought are known after.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(StoreGui), "SellItem")]
        private static void BeforeSale(out KeyValuePair<Dictionary<ItemDrop.ItemData, int>, int> __state)
        {
            Inventory bag = Player.m_localPlayer?.GetInventory();
            __state = new KeyValuePair<Dictionary<ItemDrop.ItemData, int>, int>(bag?.GetAllItems().ToDictionary(i => i, i => i.m_stack), bag?.CountItems(CoinName()) ?? 0);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(StoreGui), "SellItem")]
        private static void AfterSale(StoreGui __instance, KeyValuePair<Dictionary<ItemDrop.ItemData, int>, int> __state)
        {
            Inventory bag = Player.m_localPlayer?.GetInventory();
            int minutes = BuybackMinutes?.Value ?? 0, paid = bag != null ? bag.CountItems(CoinName()) - __state.Value : 0;
            if (bag == null || __state.Key == null || minutes <= 0 || paid <= 0)
            {
                return;
            }
            foreach (KeyValuePair<ItemDrop.ItemData, int> had in __state.Key)
            {
                int gone = bag.ContainsItem(had.Key) ? had.Value - had.Key.m_stack : had.Value;
                if (gone <= 0 || had.Key.m_dropPrefab == null || had.Key.m_shared.m_name == CoinName()) continue;
                ItemDrop.ItemData item = had.Key.Clone();
                item.m_stack = gone;
                item.m_equipped = false;
                Trader.TradeItem good = new Trader.TradeItem { m_prefab = had.Key.m_dropPrefab.GetComponent<ItemDrop>(), m_stack = gone, m_price = paid };
                Shelf.Add(new Sold { To = TraderOf(__instance), Item = item, Good = good, Until = Now() + minutes * 60.0, Session = ZNet.instance });
                return;
            }
        }

        /// <summary>Buying back gives the very item that was sold, for what it fetched.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(StoreGui), "BuyItem")]
        private static bool BuyBack(StoreGui __instance)
        {
            Sold sold = Shelf.FirstOrDefault(s => s.Good == Selected(__instance));
            Inventory bag = Player.m_localPlayer?.GetInventory();
            if (sold == null || bag == null)
            {
                return true;
            }
            if (bag.CountItems(CoinName()) >= sold.Good.m_price && bag.CanAddItem(sold.Item) && bag.AddItem(sold.Item))
            {
                bag.RemoveItem(CoinName(), sold.Good.m_price);
                Shelf.Remove(sold);
                Selected(__instance) = null;
            }
            return false;
        }

        /// <summary>The Mend button, a copy of the Sell button just over it, there while trader repairs are on.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(StoreGui), "Show")]
        private static void MendButton(StoreGui __instance)
        {
            Button sell = __instance.m_sellButton;
            if (sell == null)
            {
                return;
            }
            Transform mend = sell.transform.parent.Find("MP_MendButton");
            if (mend == null)
            {
                mend = UnityEngine.Object.Instantiate(sell.gameObject, sell.transform.parent).transform;
                mend.name = "MP_MendButton";
                ((RectTransform)mend).anchoredPosition = ((RectTransform)sell.transform).anchoredPosition + new Vector2(0f, 40f);
                mend.GetComponentInChildren<Text>().text = "Mend";
                Button button = mend.GetComponent<Button>();
                button.onClick = new Button.ButtonClickedEvent();
                button.onClick.AddListener(Mend);
            }
            mend.gameObject.SetActive(RepairCoins != null && RepairCoins.Value > 0);
        }

        /// <summary>Each worn piece costs the coins times its quality, what is worn first; a short purse mends what it covers, in turn.</summary>
        internal static void Mend()
        {
            Player player = Player.m_localPlayer;
            int each = RepairCoins?.Value ?? 0;
            if (player == null || each <= 0)
            {
                return;
            }
            Inventory bag = player.GetInventory();
            List<ItemDrop.ItemData> worn = bag.GetAllItems().Where(i => i.m_shared.m_useDurability && i.m_durability < i.GetMaxDurability()).OrderBy(i => i.m_equipped ? 0 : 1).ToList();
            int purse = bag.CountItems(CoinName()), paid = 0, mended = 0;
            foreach (ItemDrop.ItemData item in worn)
            {
                int cost = each * Mathf.Max(1, item.m_quality);
                if (paid + cost > purse) break;
                paid += cost;
                mended++;
                item.m_durability = item.GetMaxDurability();
            }
            if (paid > 0) bag.RemoveItem(CoinName(), paid);
            player.Message(MessageHud.MessageType.Center, worn.Count == 0 ? "Nothing of yours needs mending." : mended == 0 ? "You have too few coins to mend anything."
                : "Mended " + mended + " of " + worn.Count + " for " + paid + " coins.");
        }
    }
}
