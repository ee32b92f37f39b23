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
    /// <summary>
    /// Longship upgrades: fittings bought at the post by the mast (a tent, a trader lantern, shields, dyed sails, a mast
    /// that lowers, a deck brazier, barrels and crates for a bigger hold), and the surtling boost that burns cores to push
    /// the hull. What a ship has is kept in its ZDO ("MP_lsu" bits, "MP_lsu_flags", "MP_lsu_store", "MP_lsu_tint",
    /// "MP_lsu_pattern", "MP_lsu_fuel", "MP_boost", "MP_boost_left", "MP_boost_skill"); the ship's owner writes it on
    /// the buyer's request (RPC "MP_ShipKit") and says no with "MP_ShipKitNo", and every copy draws it (ShipKitRig).
    /// </summary>
    internal static partial class ShipKit
    {
        internal static Synced<bool> Enabled;
        internal static Synced<int> CostPercent;
        internal static Synced<bool> BoostEnabled;
        internal static Synced<float> SecondsPerCore;
        internal static Synced<float> BoostStrength;
        public static ConfigEntry<KeyboardShortcut> BoostKeyEntry;

        public static bool On => Enabled is { Value: true };
        public static bool BoostOn => BoostEnabled is { Value: true };

        private const int OpBuy = 1, OpMast = 2, OpBoost = 3, OpFeed = 4, OpLook = 5;

        /// <summary>A fitting for sale: the bit it sets (or the store level it reaches) and what it costs.</summary>
        internal sealed class Part
        {
            public string Key;
            public int Bit = -1;
            public int Store;
            public string[] Items;
            public int[] Amounts;
        }

        /// <summary>The fittings, in the order the post sells them.</summary>
        internal static readonly Part[] Parts =
        {
            new Part { Key = "tent", Bit = 3, Items = new[] { "DeerHide", "Wood" }, Amounts = new[] { 6, 4 } },
            new Part { Key = "lantern", Bit = 1, Items = new[] { "Bronze", "Resin" }, Amounts = new[] { 1, 4 } },
            new Part { Key = "shields", Bit = 4, Items = new[] { "Wood", "Bronze" }, Amounts = new[] { 6, 2 } },
            new Part { Key = "sails", Bit = 2, Items = new[] { "LeatherScraps", "Resin" }, Amounts = new[] { 6, 2 } },
            new Part { Key = "mast", Bit = 0, Items = new[] { "Wood", "Iron" }, Amounts = new[] { 10, 1 } },
            new Part { Key = "brazier", Bit = 6, Items = new[] { "Iron", "Stone" }, Amounts = new[] { 2, 6 } },
            new Part { Key = "barrels", Store = 1, Items = new[] { "Wood", "Resin" }, Amounts = new[] { 10, 2 } },
            new Part { Key = "crates", Store = 2, Items = new[] { "Wood", "Iron" }, Amounts = new[] { 10, 2 } },
        };

        /// <summary>The sail dyes: the sails' own colour first.</summary>
        public static Color[] Tints =
        {
            Color.white, new Color(0.75f, 0.2f, 0.2f), new Color(0.25f, 0.35f, 0.8f), new Color(0.3f, 0.6f, 0.3f),
            new Color(0.2f, 0.2f, 0.2f), new Color(0.9f, 0.8f, 0.3f)
        };

        private const int Patterns = 3;
        private static readonly Dictionary<int, Texture> PatternCache = new Dictionary<int, Texture>();

        /// <summary>Whether the kit bits hold that part.</summary>
        public static bool Has(int bits, int part) => part >= 0 && part < 32 && (bits & (1 << part)) != 0;

        /// <summary>Whether a ship already has a fitting.</summary>
        internal static bool Fitted(ZDO zdo, Part part) =>
            part.Bit >= 0 ? Has(zdo.GetInt("MP_lsu", 0), part.Bit) : zdo.GetInt("MP_lsu_store", 0) >= part.Store;

        /// <summary>The next fitting the ship has not got (barrels before crates), or null when it has them all.</summary>
        internal static Part Next(ZDO zdo)
        {
            foreach (Part part in Parts)
            {
                if (!Fitted(zdo, part))
                {
                    return part;
                }
            }

            return null;
        }

        /// <summary>What a fitting costs at the cost setting: each amount by the percent, rounded up, at least one.</summary>
        internal static int Amount(Part part, int i)
        {
            int percent = CostPercent?.Value ?? 100;
            return percent <= 0 ? 0 : Math.Max(1, Mathf.CeilToInt(part.Amounts[i] * percent / 100f));
        }

        private static string CostText(Part part)
        {
            List<string> bits = new List<string>();
            for (int i = 0; i < part.Items.Length; i++)
            {
                int n = Amount(part, i);
                if (n > 0)
                {
                    bits.Add(n + " " + ItemName(part.Items[i]));
                }
            }

            return bits.Count == 0 ? Loc.T("shipkit_free") : string.Join(", ", bits);
        }

        private static string ItemName(string prefab)
        {
            GameObject item = ObjectDB.instance?.GetItemPrefab(prefab);
            string token = item?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name;
            return token != null && Localization.instance != null ? Localization.instance.Localize(token) : prefab;
        }

        private static string SharedName(string prefab) =>
            ObjectDB.instance?.GetItemPrefab(prefab)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name ?? prefab;

        public static string HoverText(ShipKitRig rig)
        {
            if (rig == null || rig.View == null || !rig.View.IsValid() || !On)
            {
                return "";
            }

            ZDO zdo = rig.View.GetZDO();
            StringBuilder text = new StringBuilder(Loc.T("shipkit_title"));
            if (!rig.Longship)
            {
                return text.Append('\n').Append(Loc.T("shipkit_not_longship")).ToString();
            }

            Part next = Next(zdo);
            text.Append('\n').Append(next != null
                ? Loc.T("shipkit_hover_buy", Loc.T("shipkit_part_" + next.Key), CostText(next))
                : Loc.T("shipkit_hover_dye"));
            if (rig.Installed(0))
            {
                text.Append('\n').Append(Loc.T(rig.MastIsDown ? "shipkit_hover_raise" : "shipkit_hover_lower"));
            }

            if (rig.Installed(6))
            {
                text.Append('\n').Append(Loc.T("shipkit_hover_fuel", zdo.GetInt("MP_lsu_fuel", 0)));
            }

            if (BoostOn)
            {
                text.Append('\n').Append(Loc.T(zdo.GetBool("MP_boost", false) ? "shipkit_hover_boosting" : "shipkit_hover_cores", CoresAboard(rig)));
            }

            return text.ToString();
        }

        /// <summary>
        /// E at the post buys the next fitting (and, once all are fitted, dyes the sails the next colour, then the next
        /// pattern); Shift+E lowers or raises a fitted mast. The buyer pays first and the owner fits it; a refusal gives
        /// the cost back.
        /// </summary>
        public static bool Interact(ShipKitRig rig, Humanoid user, bool hold, bool alt)
        {
            Player player = user as Player;
            if (hold || !On || rig == null || player == null || rig.View == null || !rig.View.IsValid() || !rig.Longship)
            {
                return false;
            }

            ZDO zdo = rig.View.GetZDO();
            if (alt)
            {
                if (!rig.Installed(0))
                {
                    return false;
                }

                Send(rig, OpMast, 0);
                return true;
            }

            Part next = Next(zdo);
            if (next == null)
            {
                int tint = zdo.GetInt("MP_lsu_tint", 0) + 1;
                int pattern = zdo.GetInt("MP_lsu_pattern", 0);
                if (tint >= Tints.Length)
                {
                    tint = 0;
                    pattern = (pattern + 1) % (Patterns + 1);
                }

                Send(rig, OpLook, tint * 16 + pattern);
                return true;
            }

            Inventory bag = player.GetInventory();
            for (int i = 0; i < next.Items.Length; i++)
            {
                if (bag.CountItems(SharedName(next.Items[i])) < Amount(next, i))
                {
                    player.Message(MessageHud.MessageType.Center, Loc.T("shipkit_short", Loc.T("shipkit_part_" + next.Key), CostText(next)));
                    return true;
                }
            }

            for (int i = 0; i < next.Items.Length; i++)
            {
                bag.RemoveItem(SharedName(next.Items[i]), Amount(next, i));
            }

            Send(rig, OpBuy, Array.IndexOf(Parts, next));
            return true;
        }

        /// <summary>A surtling core used on the post goes into the brazier, when the ship has one.</summary>
        public static bool Feed(ShipKitRig rig, Player user)
        {
            if (!On || rig == null || user == null || rig.View == null || !rig.View.IsValid() || !rig.Installed(6))
            {
                return false;
            }

            if (user.GetInventory().CountItems(CoreShared()) <= 0)
            {
                return false;
            }

            user.GetInventory().RemoveItem(CoreShared(), 1);
            Send(rig, OpFeed, 1);
            user.Message(MessageHud.MessageType.Center, Loc.T("shipkit_fed"));
            return true;
        }

        /// <summary>The helmsman starts the boost when there is a core aboard, or stops it.</summary>
        public static void ToggleBoost(ShipKitRig rig, Player me)
        {
            if (!BoostOn || rig == null || rig.View == null || !rig.View.IsValid())
            {
                return;
            }

            bool running = rig.View.GetZDO().GetBool("MP_boost", false);
            if (!running && CoresAboard(rig) <= 0)
            {
                me?.Message(MessageHud.MessageType.Center, Loc.T("shipkit_boost_none"));
                return;
            }

            Send(rig, OpBoost, running ? 0 : 1);
            me?.Message(MessageHud.MessageType.Center, Loc.T(running ? "shipkit_boost_off" : "shipkit_boost_on"));
        }

        private static void Send(ShipKitRig rig, int op, int arg)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(op);
            pkg.Write(arg);
            rig.View.InvokeRPC("MP_ShipKit", pkg);
        }

        /// <summary>The owner's side of a request: fit the part, switch the mast, start or stop the boost, take a core.</summary>
        public static void OnRpc(ShipKitRig rig, long sender, ZPackage pkg)
        {
            if (rig == null || rig.View == null || !rig.View.IsValid() || !rig.View.IsOwner())
            {
                return;
            }

            ZDO zdo = rig.View.GetZDO();
            int op = pkg.ReadInt();
            int arg = pkg.ReadInt();
            switch (op)
            {
                case OpBuy:
                    Part part = arg >= 0 && arg < Parts.Length ? Parts[arg] : null;
                    // Two buyers at once: the second pays for a part the first already fitted, and gets it back.
                    if (!On || part == null || Fitted(zdo, part) || (part.Store > 0 && zdo.GetInt("MP_lsu_store", 0) != part.Store - 1))
                    {
                        ZPackage no = new ZPackage();
                        no.Write(arg);
                        rig.View.InvokeRPC(sender, "MP_ShipKitNo", no);
                        return;
                    }

                    if (part.Bit >= 0)
                    {
                        zdo.Set("MP_lsu", zdo.GetInt("MP_lsu", 0) | (1 << part.Bit));
                    }
                    else
                    {
                        zdo.Set("MP_lsu_store", part.Store);
                    }

                    Plugin.Detail("Longship upgrades fitted the " + part.Key + " to a longship.");
                    break;
                case OpMast:
                    if (Has(zdo.GetInt("MP_lsu", 0), 0))
                    {
                        zdo.Set("MP_lsu_flags", zdo.GetInt("MP_lsu_flags", 0) ^ 1);
                    }

                    break;
                case OpLook:
                    zdo.Set("MP_lsu_tint", Mathf.Clamp(arg / 16, 0, Tints.Length - 1));
                    zdo.Set("MP_lsu_pattern", Mathf.Clamp(arg % 16, 0, Patterns));
                    break;
                case OpBoost:
                    zdo.Set("MP_boost", arg != 0 && BoostOn);
                    zdo.Set("MP_boost_skill", 0f);
                    break;
                case OpFeed:
                    zdo.Set("MP_lsu_fuel", zdo.GetInt("MP_lsu_fuel", 0) + Math.Max(0, arg));
                    break;
            }
        }

        /// <summary>The buyer's side of a refusal: the cost comes back into the bag (or drops at the feet).</summary>
        public static void OnRefused(ShipKitRig rig, long sender, ZPackage pkg)
        {
            int index = pkg.ReadInt();
            Player me = Player.m_localPlayer;
            if (me == null || index < 0 || index >= Parts.Length)
            {
                return;
            }

            Part part = Parts[index];
            for (int i = 0; i < part.Items.Length; i++)
            {
                Give(me, part.Items[i], Amount(part, i));
            }

            me.Message(MessageHud.MessageType.Center, Loc.T("shipkit_refused", Loc.T("shipkit_part_" + part.Key)));
        }

        private static void Give(Player me, string prefab, int amount)
        {
            GameObject item = ObjectDB.instance?.GetItemPrefab(prefab);
            ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
            if (drop == null || amount <= 0)
            {
                return;
            }

            ItemDrop.ItemData data = drop.m_itemData.Clone();
            data.m_stack = amount;
            data.m_dropPrefab = item;
            if (!me.GetInventory().AddItem(data))
            {
                ItemDrop.DropItem(data, amount, me.transform.position + Vector3.up, Quaternion.identity);
            }
        }

        /// <summary>A wrecked longship leaves what its fittings cost where it sank, once (by its owner).</summary>
        public static void Refund(ShipKitRig rig)
        {
            if (rig == null || rig.View == null || !rig.View.IsValid() || !rig.View.IsOwner() || !rig.Longship)
            {
                return;
            }

            ZDO zdo = rig.View.GetZDO();
            Vector3 at = rig.transform.position + Vector3.up;
            int left = 0;
            foreach (Part part in Parts)
            {
                if (!Fitted(zdo, part))
                {
                    continue;
                }

                for (int i = 0; i < part.Items.Length; i++)
                {
                    GameObject item = ObjectDB.instance?.GetItemPrefab(part.Items[i]);
                    ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                    int amount = Amount(part, i);
                    if (drop != null && amount > 0)
                    {
                        ItemDrop.ItemData data = drop.m_itemData.Clone();
                        data.m_dropPrefab = item;
                        ItemDrop.DropItem(data, amount, at, Quaternion.identity);
                        left += amount;
                    }
                }
            }

            zdo.Set("MP_lsu", 0);
            zdo.Set("MP_lsu_store", 0);
            if (left > 0)
            {
                Plugin.Detail("Longship upgrades left " + left + " item(s) of a wrecked longship's fittings.");
            }
        }

        /// <summary>The surtling cores aboard: those in the brazier and those in the hold.</summary>
        public static int CoresAboard(ShipKitRig rig)
        {
            if (rig == null || rig.View == null || !rig.View.IsValid())
            {
                return 0;
            }

            int own = rig.Longship && On && rig.Installed(6) ? rig.View.GetZDO().GetInt("MP_lsu_fuel", 0) : 0;
            Inventory hold = rig.Hold != null ? rig.Hold.GetInventory() : null;
            return own + (hold != null ? hold.CountItems(CoreShared()) : 0);
        }

        /// <summary>The item name the bag and the hold count surtling cores by.</summary>
        public static string CoreShared() => SharedName("SurtlingCore");

        /// <summary>How long one core burns at full push: the setting, a tenth longer for each ten points of skill.</summary>
        public static float CoreSeconds(float skill) => Mathf.Max(1f, SecondsPerCore?.Value ?? 60f) * (1f + Mathf.Clamp(skill, 0f, 100f) / 100f);

        /// <summary>How hard the boost pushes at a sail setting: nothing when stopped, backwards when rowing back.</summary>
        public static float BoostPush(Ship.Speed speed)
        {
            switch (speed)
            {
                case Ship.Speed.Back: return -0.5f;
                case Ship.Speed.Slow: return 0.5f;
                case Ship.Speed.Half: return 0.75f;
                case Ship.Speed.Full: return 1f;
                default: return 0f;
            }
        }

        /// <summary>The boost's strength setting.</summary>
        public static float Strength() => Mathf.Max(0f, BoostStrength?.Value ?? 1f);

        /// <summary>The rows a longship's hold already has over the hull's own (its prefab's), so they are not added again.</summary>
        public static int ExtraRows(GameObject ship)
        {
            Container hold = ship != null ? ship.GetComponentInChildren<Container>(true) : null;
            GameObject prefab = hold != null && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(ship)) : null;
            Container own = prefab != null ? prefab.GetComponentInChildren<Container>(true) : null;
            return own == null ? 0 : Mathf.Clamp(hold.m_height - own.m_height, 0, 2);
        }

        /// <summary>The sail's renderers: the parts under the mast whose names say sail.</summary>
        public static List<Renderer> SailRenderers(Ship ship)
        {
            List<Renderer> sails = new List<Renderer>();
            if (ship == null)
            {
                return sails;
            }

            foreach (Renderer r in ship.GetComponentsInChildren<Renderer>(true))
            {
                if (r.gameObject.name.IndexOf("sail", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    sails.Add(r);
                }
            }

            return sails;
        }

        /// <summary>A sail pattern (1 to 3; 0 is none): a blank placeholder texture for each, made once.</summary>
        public static Texture PatternTexture(int pattern)
        {
            if (pattern <= 0 || pattern > Patterns)
            {
                return null;
            }

            if (!PatternCache.TryGetValue(pattern, out Texture texture) || texture == null)
            {
                PatternCache[pattern] = texture = new Texture2D(4, 4) { name = "MP_SailPattern" + pattern };
            }

            return texture;
        }

        /// <summary>
        /// The text a ship's map marker carries in place of its plain name, or null for the plain name. The kit
        /// (its bits in "MP_lsu") gives the marker nothing to add in this code, so every ship goes by its name.
        /// </summary>
        public static string MapCode(ZDO zdo, string name) => null;
        /// <summary>A marker's text as the pin shows it: the ship's name as a player reads it.</summary>
        public static string MapLabel(string name) => MapMarkers.ShipName(name);

        /// <summary>Every ship gets the rig as it wakes: the looks, the hold, the boost and the post.</summary>
        [HarmonyPatch(typeof(Ship), "Awake")]
        private static class Attach
        {
            private static void Postfix(Ship __instance)
            {
                ZNetView view = __instance.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || __instance.GetComponent<ShipKitRig>() != null)
                {
                    return;
                }

                __instance.gameObject.AddComponent<ShipKitRig>().Setup(__instance);
            }
        }
    }
}
