using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using MidgardPlus.Content;
using TMPro;
using UnityEngine;

namespace MidgardPlus.Patches
{
    /// <summary>
    /// Lets crafting and building count, and take, materials from nearby chests and from a cart being worked from.
    /// </summary>
    [HarmonyPatch]
    internal static class CraftingPatches
    {
        // The switch's state as last logged; it is logged again whenever it changes.
        private static bool? _announced;

        /// <summary>
        /// Read on every call rather than cached, so a changed setting takes effect on the next
        /// check without a restart.
        /// </summary>
        private static bool Enabled { get { return Plugin.CraftFromNearbyChests.Value; } }

        private static float Range { get { return Plugin.ChestSearchRange.Value; } }

        /// <summary>Is there anything to look for at all - the chest switch, or a cart being worked from.</summary>
        private static bool Active { get { return Enabled || CraftingCarts.HoldFor(Player.m_localPlayer) != null; } }

        /// <summary>
        /// The cart the player holds, unless chests are in on it and the cart already stands among them.
        /// </summary>
        private static Container CartBed(Vector3 position)
        {
            Container cart = CraftingCarts.HoldFor(Player.m_localPlayer);
            if (cart == null) return null;
            // A cart already inside the chest search is counted by CraftReserve; returning it
            // again here would count its items twice.
            if (Enabled && Nearby.Containers(position, Range).Contains(cart)) return null;
            return cart;
        }

        /// <summary>What can still be pulled in on top of what the player is carrying — chests and the cart both.</summary>
        private static int Extra(Vector3 position, string name, int quality)
        {
            // Chests are only counted when the switch is on; the cart is added on top either way.
            int total = Enabled ? CraftReserve.Count(position, Range, name, quality) : 0;
            Container cart = CartBed(position);
            return cart == null ? total : total + cart.GetInventory().CountItems(name, quality);
        }

        private static int TakeExtra(Vector3 position, string name, int wanted)
        {
            // Chests are drained first; the cart only gives what they could not cover. With wanted
            // 10 and chests giving 6, the cart is asked for 4.
            int taken = Enabled ? CraftReserve.Take(position, Range, name, wanted) : 0;
            Container cart = taken < wanted ? CartBed(position) : null;
            // Nothing is removed from the cart unless this client can own it for writing;
            // otherwise only the chest share is returned.
            if (cart != null && Nearby.OwnForWrite(cart))
            {
                Inventory inventory = cart.GetInventory();
                // The cart count here takes any quality, and is capped at its own stock so
                // RemoveItem is never asked for more than it holds.
                int more = Mathf.Min(wanted - taken, inventory.CountItems(name));
                if (more > 0) { inventory.RemoveItem(name, more); taken += more; }
            }
            return taken;
        }

        /// <summary>Logs which way the switch is, the first time and whenever it changes.</summary>
        private static void Announce()
        {
            bool enabled = Enabled;
            // A nullable compare: null on the first call never equals a bool, so the first call
            // always logs.
            if (_announced == enabled) return;
            _announced = enabled;
            Plugin.Log.LogInfo(enabled
                ? "Craft from nearby chests is on: search range " + Range + " m, " + ContainerRegistry.Count + " containers loaded."
                : "Craft from nearby chests is off. Turn it on under 8 - Containers to craft from chests.");
        }

        /// <summary>
        /// Whether a requirement counts at this station: upgrade resources only at an upgrader, the others only elsewhere.
        /// </summary>
        private static bool AppliesAt(Piece.Requirement requirement, CraftingStation station)
        {
            // At a station, a requirement applies exactly when its upgrader flag matches the
            // station's; with no station, only non-upgrade resources apply.
            return station != null ? station.m_upgrader == requirement.m_upgraderResource : !requirement.m_upgraderResource;
        }

        /// <summary>The name the game shows for an item, ready to drop into any language's sentence.</summary>
        private static string Shown(string sharedName)
        {
            // Falls back to the raw shared name when no localization instance exists yet, such as
            // early in loading.
            return Localization.instance == null ? sharedName : Localization.instance.Localize(sharedName);
        }

        // What Explain last logged, by what it was asked about, so an unchanged failure isn't logged again every frame.
        private struct Reason
        {
            public string Ingredient;
            public int Needed;
            public int Carried;
            public int InChests;
            public int Usable;
            public int Registry;
            public float Range;
            public int Skips;

            /// <summary>
            /// Compares every field, so a failure is logged again as soon as any count, the range
            /// or the skip stamp moves.
            /// </summary>
            public bool Same(Reason other)
            {
                return Ingredient == other.Ingredient && Needed == other.Needed && Carried == other.Carried
                    && InChests == other.InChests && Usable == other.Usable && Registry == other.Registry
                    && Range == other.Range && Skips == other.Skips;
            }
        }

        /// <summary>
        /// Keyed by what is being afforded; it is never pruned, so it holds one entry per recipe or
        /// piece that ever failed.
        /// </summary>
        private static readonly Dictionary<string, Reason> LastReason = new Dictionary<string, Reason>();

        // The numbers the requirement rows printed this frame, by the label they're printed on, to write back.
        private struct ShownRow
        {
            public TMP_Text Text;
            public int Have;
            public int Need;
            /// <summary>
            /// Frame ties a row to the frame it was printed in; rows from older frames are dropped,
            /// not written back.
            /// </summary>
            public int Frame;
        }

        private static readonly List<ShownRow> ShownRows = new List<ShownRow>();

        // The colour of a count that nearby chests make up.
        private static readonly Color FromChestsColor = new Color(1f, 0.8f, 0.36f);

        /// <summary>Logs why something can't be afforded, once for each unchanged reason.</summary>
        private static void Explain(string what, string ingredient, int needed, int carried, int inChests, bool chestsHelped)
        {
            string forWhat = what ?? "?";
            Player player = Player.m_localPlayer;
            // Counts the containers in range at the player, not at the craft position, for the log
            // only.
            int usable = player != null ? Nearby.Containers(player.transform.position, Range).Count : 0;
            Reason reason = new Reason { Ingredient = ingredient, Needed = needed, Carried = carried,
                InChests = inChests, Usable = usable, Registry = ContainerRegistry.Count, Range = Range, Skips = Nearby.SkipStamp };
            // The same failure for the same thing is logged only once until something in the
            // reason changes.
            if (LastReason.TryGetValue(forWhat, out Reason earlier) && earlier.Same(reason)) return;
            LastReason[forWhat] = reason;

            string details = Shown(ingredient) + " needs " + needed + ", carrying " + carried + ", in chests " + inChests
                + " (range " + Range + " m; " + usable + " of " + ContainerRegistry.Count + " containers usable, "
                + Nearby.LastSkipSummary + ")";
            // Info level only when chests supplied some of it; plain shortfalls go to debug to
            // keep the log quiet.
            if (chestsHelped) Plugin.Log.LogInfo("Cannot craft " + forWhat + " even with chests: " + details);
            else Plugin.Log.LogDebug("Cannot craft " + forWhat + ": " + details);
        }

        /// <summary>Can the recipe be afforded counting nearby chests.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "HaveRequirementItems")]
        private static void RecipeAffordableFromChests(Player __instance, Recipe piece, bool discover,
            int qualityLevel, int amount, ref bool __result)
        {
            // Other players' checks pass through untouched; chests are only counted for the local
            // player.
            if (__instance != Player.m_localPlayer) return;
            Announce();
            // Only a failed answer is revisited; discovery checks keep the game's verdict so chest
            // contents don't unlock recipes.
            if (__result || discover || !Active || piece == null || piece.m_resources == null) return;

            Inventory inventory = __instance.GetInventory();
            if (inventory == null) return;
            CraftingStation station = __instance.GetCurrentCraftingStation();
            Vector3 position = __instance.transform.position;

            if (piece.m_requireOnlyOneIngredient)
            {
                // Any single alternative that is reachable is enough; the amount is treated as at
                // least 1.
                __result = PickSingle(inventory, piece, station, position, qualityLevel, Mathf.Max(1, amount),
                    out _, out _, out _) != null;
                return;
            }

            // When not even chests make it, say which kind was the one they'd have finished.
            bool chestsHelped = false;
            foreach (Piece.Requirement requirement in piece.m_resources)
            {
                if (requirement == null || requirement.m_resItem == null || !AppliesAt(requirement, station)) continue;
                int needed = requirement.GetAmount(qualityLevel) * Mathf.Max(1, amount);
                if (needed <= 0) continue;

                ItemDrop.ItemData.SharedData shared = requirement.m_resItem.m_itemData.m_shared;
                int best = 0, carried = 0;
                // Each quality is judged alone, since a craft cannot mix them; the best quality
                // found is the one compared with the need.
                for (int quality = 1; quality <= Mathf.Max(1, shared.m_maxQuality); quality++)
                {
                    int inBag = inventory.CountItems(shared.m_name, quality);
                    int total = inBag + Extra(position, shared.m_name, quality);
                    // carried belongs to the best quality, so best - carried is what chests add
                    // for it.
                    if (total > best) { best = total; carried = inBag; }
                }
                if (best > carried) chestsHelped = true;
                // Stops at the first ingredient that falls short, so only that one is explained.
                if (best < needed) { Explain(piece.name, shared.m_name, needed, carried, best - carried, chestsHelped); return; }
            }
            __result = true;
        }

        // One alternative that already has enough in reach, how many in that quality and where it is.
        private static Piece.Requirement PickSingle(Inventory inventory, Recipe recipe, CraftingStation station,
            Vector3 position, int qualityLevel, int multiplier,
            out int quality, out int need, out int carried)
        {
            quality = need = carried = 0;
            foreach (Piece.Requirement alternative in recipe.m_resources)
            {
                if (alternative == null || alternative.m_resItem == null || !AppliesAt(alternative, station)) continue;
                int wanted = alternative.GetAmount(qualityLevel) * multiplier;
                ItemDrop.ItemData.SharedData shared = alternative.m_resItem.m_itemData.m_shared;
                // Starts at quality 0 here, unlike the loop in RecipeAffordableFromChests, which
                // starts at 1; the first quality found reachable is the one picked.
                for (int q = 0; q <= shared.m_maxQuality; q++)
                {
                    int inBag = inventory.CountItems(shared.m_name, q);
                    if (inBag + Extra(position, shared.m_name, q) < wanted) continue;
                    quality = q; need = wanted; carried = inBag;
                    return alternative;
                }
            }
            return null;
        }

        /// <summary>
        /// With only one alternative of the recipe allowed, pick one that is actually reachable – carried or in nearby
        /// chests. The game would otherwise hand it the first alternative in the list regardless, and an alternative
        /// with fewer than the craft needs makes the craft fail outright.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "GetFirstRequiredItem")]
        private static void FetchSingleIngredient(Player __instance, Inventory inventory, Recipe recipe,
            int qualityLevel, ref int amount, ref int extraAmount, int craftMultiplier, ref ItemDrop.ItemData __result)
        {
            // A found item means the bag already covers it, and the game's choice stands.
            if (__result != null) return;                       // the inventory has one itself
            // Only the local player's own inventory is filled; any other inventory passed in is
            // left alone.
            if (!Active || __instance != Player.m_localPlayer || inventory == null || inventory != __instance.GetInventory()) return;
            if (recipe == null || !recipe.m_requireOnlyOneIngredient || recipe.m_resources == null) return;

            Vector3 position = __instance.transform.position;
            Piece.Requirement pick = PickSingle(inventory, recipe, __instance.GetCurrentCraftingStation(),
                position, qualityLevel, Mathf.Max(1, craftMultiplier), out int quality, out int need, out int carried);
            if (pick == null) return;
            string name = pick.m_resItem.m_itemData.m_shared.m_name;
            int missing = need - carried;

            // Pull it in before the game hunts for what is carried and comes up short.
            int moved = PullQuality(position, name, quality, missing, inventory);
            // A partial pull leaves the result null, so the game reports the craft as
            // unaffordable; the items that did move stay in the bag.
            if (moved < missing) return;
            Plugin.Log.LogInfo("Took " + moved + " " + Shown(name) + " from chests nearby.");

            // Fetched again from the bag so the result is the item the game will actually consume.
            __result = inventory.GetItem(name, quality);
            if (__result != null)
            {
                amount = need;
                // Mirrors what the game returns for the picked alternative, so it pays for that
                // one and not another.
                extraAmount = pick.m_extraAmountOnlyOneIngredient;
            }
        }

        private static int PullQuality(Vector3 position, string name, int quality, int wanted, Inventory into)
        {
            int moved = 0;
            if (Enabled)
                moved += Move(Nearby.Containers(position, Range), name, quality,
                              Mathf.Min(wanted, CraftReserve.Count(position, Range, name, quality)), into);
            // The cart tops up only what the chests could not give.
            Container cart = moved < wanted ? CartBed(position) : null;
            if (cart != null) moved += Move(new List<Container> { cart }, name, quality, wanted - moved, into);
            return moved;
        }

        /// <summary>Moves up to <paramref name="wanted"/> matching items into the player's inventory; what it removes is removed, what it fails to take stays put.</summary>
        private static int Move(List<Container> containers, string name, int quality, int wanted, Inventory into)
        {
            int moved = 0;
            // Copied to arrays so removing items while iterating does not change the lists being
            // walked.
            foreach (Container container in containers.ToArray())
            {
                if (moved >= wanted) break;
                Inventory inventory = container != null ? container.GetInventory() : null;
                if (inventory == null || !Nearby.OwnForWrite(container)) continue;
                foreach (ItemDrop.ItemData item in inventory.GetAllItems().ToArray())
                {
                    if (moved >= wanted) break;
                    if (item == null || item.m_shared == null || item.m_shared.m_name != name) continue;
                    // A negative quality matches every quality.
                    if (quality >= 0 && item.m_quality != quality) continue;
                    int take = Mathf.Min(wanted - moved, item.m_stack);

                    ItemDrop.ItemData copy = item.Clone();
                    copy.m_stack = take;
                    // The copy goes in before the source is reduced, so a full pack stops the move
                    // without losing any items.
                    if (!into.AddItem(copy)) return moved;          // the player's pack is full
                    inventory.RemoveItem(item, take);
                    moved += take;
                }
            }
            return moved;
        }

        /// <summary>Can the piece be built, counting materials sitting in nearby chests.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "HaveRequirements", new System.Type[] { typeof(Piece), typeof(Player.RequirementMode) })]
        private static void PieceAffordableFromChests(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
        {
            if (__instance != Player.m_localPlayer) return;
            Announce();
            // Only the CanBuild mode is widened; other modes such as discovery keep the game's
            // answer.
            if (__result || mode != Player.RequirementMode.CanBuild || !Active) return;
            if (piece == null || piece.m_resources == null) return;
            // Already failing for another reason – the station or a DLC the player lacks – and counting chests in on
            // that would be wrong, so the game keeps the answer it gave.
            if (piece.m_craftingStation != null
                && !CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, __instance.transform.position)
                && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench)) return;
            if (!string.IsNullOrEmpty(piece.m_dlc) && !DLCMan.instance.IsDLCInstalled(piece.m_dlc)) return;

            Inventory inventory = __instance.GetInventory();
            if (inventory == null) return;
            Vector3 position = __instance.transform.position;

            // When not even chests make it, say which kind was the one they'd have finished.
            bool chestsHelped = false;
            foreach (Piece.Requirement requirement in piece.m_resources)
            {
                // Build costs use m_amount directly, with no quality level or multiplier.
                if (requirement == null || requirement.m_resItem == null || requirement.m_amount <= 0) continue;
                string name = requirement.m_resItem.m_itemData.m_shared.m_name;
                // The game counts the build menu in every quality; so does this.
                int carried = inventory.CountItems(name), extra = Extra(position, name, -1);
                // Marked only where the bag alone falls short and chests added something.
                if (extra > 0 && carried < requirement.m_amount) chestsHelped = true;
                if (carried + extra < requirement.m_amount)
                {
                    Explain(piece.name, name, requirement.m_amount, carried, extra, chestsHelped);
                    return;
                }
            }
            __result = true;
        }

        /// <summary>
        /// Shows “have / need” from what the player carries plus nearby chests on the requirement rows – so the
        /// materials on hand aren't hidden just because they're in a chest – and says in the tooltip where they are.
        /// The rows are remembered so the counts can be written back after the game refreshes the recipe.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(InventoryGui), "SetupRequirement")]
        [HarmonyPriority(Priority.Last)]
        private static void ShowChestsInRequirements(Transform elementRoot, Piece.Requirement req,
            Player player, int quality, int craftMultiplier)
        {
            if (!Active || elementRoot == null || req == null || req.m_resItem == null
                || player == null || player != Player.m_localPlayer) return;
            int need = req.GetAmount(quality) * Mathf.Max(1, craftMultiplier);
            if (need <= 0) return;
            Inventory inventory = player.GetInventory();
            if (inventory == null) return;

            string name = req.m_resItem.m_itemData.m_shared.m_name;
            int carried = inventory.CountItems(name);                          // every quality, like the game
            // When the bag alone covers the row, the game's own text is left as it is.
            if (carried >= need) return;
            int extra = Extra(player.transform.position, name, -1);
            int kept = Enabled ? CraftReserve.Kept(player.transform.position, Range, name) : 0;
            UITooltip tip = elementRoot.GetComponent<UITooltip>();
            // Nothing here to add — but a stock kept back is still worth the tooltip saying why the carried count
            // stands above it.
            if (extra <= 0)
            {
                // Extra is 0 here, so the tooltip shows the kept stock with nothing added.
                if (kept > 0 && tip != null) tip.m_text = Loc.T("rest_craft_tip_kept", Shown(name), carried, 0, kept);
                return;
            }

            Transform label = elementRoot.Find("res_amount");
            TMP_Text amountText = label != null ? label.GetComponent<TMP_Text>() : null;
            if (amountText != null)
            {
                ShownRow row = new ShownRow { Text = amountText, Have = carried + extra, Need = need, Frame = Time.frameCount };
                // Written at once so the row is right on this frame even if UpdateRecipe does not
                // run afterwards.
                WriteRow(row);
                // The list only ever holds rows from one frame; the first row of a new frame
                // clears the rest.
                if (ShownRows.Count > 0 && ShownRows[0].Frame != row.Frame) ShownRows.Clear();
                ShownRows.Add(row);
            }
            if (tip != null) tip.m_text = kept > 0
                ? Loc.T("rest_craft_tip_kept", Shown(name), carried, extra, kept)
                : Loc.T("rest_craft_tip", Shown(name), carried, extra);
        }

        // Writes one remembered row out, in whichever form the game is printing it this frame.
        private static void WriteRow(ShownRow row)
        {
            if (row.Text == null) return;
            bool enough = row.Have >= row.Need;
            // Where the game prints "have/need", the changed text keeps that form.
            if (Plain(row.Text.text).IndexOf('/') >= 0)
            {
                string amount = row.Have + "/" + row.Need;
                if (row.Text.text != amount) row.Text.text = amount;
            }
            else if (enough)
            {
                string amount = row.Need.ToString();
                if (row.Text.text != amount) row.Text.text = amount;
            }
            if (enough) row.Text.color = FromChestsColor;
        }

        // The words on the line, minus the colour codes the game wraps a short count in.
        private static string Plain(string text)
        {
            if (string.IsNullOrEmpty(text) || text.IndexOf('<') < 0) return text ?? string.Empty;
            System.Text.StringBuilder builder = new System.Text.StringBuilder(text.Length);
            bool inTag = false;
            foreach (char c in text)
            {
                // Anything between < and > is dropped. An unclosed < drops the rest of the text.
                if (c == '<') { inTag = true; continue; }
                if (c == '>' && inTag) { inTag = false; continue; }
                if (!inTag) builder.Append(c);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Writes this frame's remembered counts back over whatever the game just printed when it refreshed the
        /// recipe, then forgets them.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
        [HarmonyPriority(Priority.Last)]
        private static void KeepChestCounts()
        {
            if (ShownRows.Count == 0) return;
            int frame = Time.frameCount;
            foreach (ShownRow row in ShownRows)
                if (row.Frame == frame && Active) WriteRow(row);
            ShownRows.Clear();
        }

        // Before the game pays a cost: bring what the bag is short of in from nearby chests and the cart, then note
        // how much of each material is carried, so the remainder can be taken afterwards.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "ConsumeResources")]
        private static void NoteWhatIsCarried(Player __instance, Piece.Requirement[] requirements,
            int qualityLevel, int itemQuality, int multiplier)
        {
            // Cleared first, so a cost that returns early leaves the postfix with nothing to take.
            HeldBefore.Clear();
            if (!Active || CostIsWaived || requirements == null || __instance != Player.m_localPlayer) return;
            Inventory inventory = __instance.GetInventory();
            if (inventory == null) return;
            // The pull happens before the counting, so HeldBefore already includes what was just
            // brought in and the postfix only takes what is still missing.
            BringShortfallIntoBag(__instance, inventory, requirements, qualityLevel, itemQuality, multiplier);
            foreach (Piece.Requirement requirement in requirements)
            {
                if (requirement == null || requirement.m_resItem == null) continue;
                string name = requirement.m_resItem.m_itemData.m_shared.m_name;
                // Only the first count of a name is kept when a cost lists it more than once.
                if (!HeldBefore.ContainsKey(name)) HeldBefore[name] = inventory.CountItems(name);
            }
        }

        // Totals what the cost needs at the player's station and pulls whatever the bag is short of, in the item
        // quality asked for, from nearby chests and the cart.
        private static void BringShortfallIntoBag(Player player, Inventory inventory,
            Piece.Requirement[] requirements, int qualityLevel, int itemQuality, int multiplier)
        {
            CraftingStation station = player.GetCurrentCraftingStation();
            Dictionary<string, int> wanted = new Dictionary<string, int>();
            foreach (Piece.Requirement requirement in requirements)
            {
                if (requirement == null || requirement.m_resItem == null || !AppliesAt(requirement, station)) continue;
                int amount = requirement.GetAmount(qualityLevel) * Mathf.Max(1, multiplier);
                if (amount <= 0) continue;
                string name = requirement.m_resItem.m_itemData.m_shared.m_name;
                wanted.TryGetValue(name, out int already);
                // Duplicate names are summed, so two lines of the same material are pulled
                // together.
                wanted[name] = already + amount;
            }
            Vector3 position = player.transform.position;
            foreach (KeyValuePair<string, int> total in wanted)
            {
                // Counted in itemQuality alone, because the game pays in that quality.
                int shortfall = total.Value - inventory.CountItems(total.Key, itemQuality);  // the pay's own number
                if (shortfall <= 0) continue;
                int moved = PullQuality(position, total.Key, itemQuality, shortfall, inventory);
                if (moved > 0) Plugin.Log.LogInfo("Took " + moved + " " + Shown(total.Key) + " from chests nearby.");
            }
        }

        private static readonly Dictionary<string, int> HeldBefore = new Dictionary<string, int>();

        /// <summary>
        /// After the game has paid, takes from nearby chests and the cart whatever the cost asked beyond what was
        /// carried beforehand.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "ConsumeResources")]
        private static void PayRemainderFromChests(Player __instance, Piece.Requirement[] requirements,
            int qualityLevel, int multiplier)
        {
            // Every exit clears HeldBefore, so a stale count cannot carry over into the next cost.
            if (!Active || requirements == null || __instance != Player.m_localPlayer
                || HeldBefore.Count == 0 || CostIsWaived) { HeldBefore.Clear(); return; }

            CraftingStation station = Player.m_localPlayer.GetCurrentCraftingStation();
            foreach (Piece.Requirement requirement in requirements)
            {
                if (requirement == null || requirement.m_resItem == null || !AppliesAt(requirement, station)) continue;
                int amount = requirement.GetAmount(qualityLevel) * Mathf.Max(1, multiplier);
                if (amount <= 0) continue;
                string name = requirement.m_resItem.m_itemData.m_shared.m_name;
                if (!HeldBefore.TryGetValue(name, out int held)) continue;
                // Compared per requirement against all that was held before, so with duplicate
                // names each line is measured against the whole stock, not what is left.
                int remainder = amount - held;
                if (remainder <= 0) continue;

                int taken = TakeExtra(__instance.transform.position, name, remainder);
                if (taken >= remainder) Plugin.Log.LogInfo("Took " + taken + " " + Shown(name) + " from chests nearby.");
                else Plugin.Log.LogWarning("Needed " + remainder + " " + Shown(name) + " from chests nearby but found only "
                    + taken + ". The craft had already gone through.");
            }
            HeldBefore.Clear();
        }

        // Whether placing this piece costs nothing, as the game decides it: the vanilla switch, or plan mode's.
        private static bool CostIsWaived
        {
            get
            {
                // && binds tighter than ||: free building on its own waives the cost; plans need
                // both Plans.Active and the plan switch.
                return BuildPatches.PlacingPiece
                    && (Plugin.FreeBuilding.Value || Plans.Active && Plugin.BuilderPlansEnabled != null && Plugin.BuilderPlansEnabled.Value);
            }
        }
    }
}
