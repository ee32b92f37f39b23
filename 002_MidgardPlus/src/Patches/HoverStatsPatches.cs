/*
 * Adds a short styled line of detail to hover text for items, pickables, containers, crafting
 * stations, creatures and building pieces. Each postfix first checks the master switch and its own
 * per-kind option and returns on null or empty input. It builds its text with Loc.T and places it
 * after the first line of the game's string through Insert. Container text is cached against the
 * container, its ZDO data revision, the top-item count and the language, so repeated hovers reuse
 * it until the contents change. Piece condition is written straight into the HUD's hover name
 * text, because UpdateCrosshair returns no string to edit.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace MidgardPlus.Patches {
    /// <summary>
    /// Detail under the name tooltip, read only: an item's stack, weight,
    /// quality and durability, a pickable's yield and regrow, a container's
    /// slots and top items, a station's level and extensions, a creature's
    /// health and a wear-and-tear piece's condition.
    /// </summary>
    [HarmonyPatch]
    internal static class HoverStatsPatches {
        /// <summary>
        /// Reflected handles can be null. Every use checks them first, and a missing one drops that
        /// part of the line.
        /// </summary>
        private static readonly System.Func<WearNTear, float> SupportOf = SafeAccess.Call<System.Func<WearNTear, float>>(
            typeof(WearNTear), "GetSupport");
        private static readonly System.Func<WearNTear, float> MaxSupportOf = SafeAccess.Call<System.Func<WearNTear, float>>(
            typeof(WearNTear), "GetMaxSupport");
        /// <summary>
        /// Without this field handle, pickable stats are off, because PickableStats returns when it
        /// is null.
        /// </summary>
        private static readonly AccessTools.FieldRef<Pickable, bool> PickedOf = SafeAccess.FieldRef<Pickable, bool>("m_picked");
        /// <summary>
        /// A scratch table shared between calls. It is cleared before and after each container
        /// summary, so it never carries counts over.
        /// </summary>
        private static readonly Dictionary<string, int> Counts = new Dictionary<string, int>();
        private static readonly AccessTools.FieldRef<Container, ZNetView> ChestView = SafeAccess.FieldRef<Container, ZNetView>("m_nview");

        /// <summary>
        /// The last container summary and the values it was built for. It is reused only while the
        /// same container, data revision, top count and language all match.
        /// </summary>
        private static Container _statsFor;
        private static uint _statsRevision;
        private static int _statsTop;
        private static string _statsLanguage;
        private static string _statsText;

        /// <summary>
        /// A missing master setting counts as off.
        /// </summary>
        private static bool On => Plugin.HoverStats != null && Plugin.HoverStats.Value;
        /// <summary>
        /// A missing per-kind option counts as on, as long as the master switch is on.
        /// </summary>
        private static bool Kind(PlayerOption<bool> option) => On && (option == null || option.Value);

        /// <summary>
        /// Falls back to the raw text when no Localization instance exists or localizing throws.
        /// </summary>
        private static string Localize(string text) {
            try { return Localization.instance != null ? Localization.instance.Localize(text) : text; }
            catch (System.Exception) { return text; }
        }

        /// <summary>
        /// Values within 0.05 of a whole number print as integers. Example: 2.97 gives "3", 2.94
        /// gives "2.9", and 2.5 gives "2.5".
        /// </summary>
        private static string Number(float value) =>
            Mathf.Abs(value - Mathf.Round(value)) < 0.05f
                ? Mathf.RoundToInt(value).ToString(CultureInfo.InvariantCulture)
                : value.ToString("0.0", CultureInfo.InvariantCulture);

        /// <summary>
        /// The leading newline puts the detail on its own line under the name.
        /// </summary>
        private static string Line(string text) => "\n<color=#C8C0B0><size=14>" + text + "</size></color>";

        /// <summary>After the name, which for items and objects is the first line; ahead of any status the game appends.</summary>
        private static void Insert(ref string result, string line) {
            // Example: "Chest\n[E] Open" becomes "Chest", then the new line, then "\n[E] Open".
            // Text with no newline gets the line appended at the end.
            int nameEnd = result.IndexOf('\n');
            result = nameEnd >= 0 ? result.Substring(0, nameEnd) + line + result.Substring(nameEnd) : result + line;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemDrop), "GetHoverText")]
        private static void ItemStats(ItemDrop __instance, ref string __result) {
            if (!Kind(Plugin.HoverStatsItems) || __instance == null || string.IsNullOrEmpty(__result) ||
                __instance.m_itemData == null || __instance.m_itemData.m_shared == null) return;
            var data = __instance.m_itemData;
            var parts = new List<string>();

            // The stack appears only for more than one item, quality only when the item can go
            // above quality 1, and weight always appears.
            if (data.m_stack > 1) parts.Add(Loc.T("hover_stack", data.m_stack, data.m_shared.m_maxStackSize));
            parts.Add(Loc.T("hover_weight", Number(data.GetWeight())));
            if (data.m_shared.m_maxQuality > 1) parts.Add(Loc.T("hover_quality", data.m_quality, data.m_shared.m_maxQuality));
            if (data.m_shared.m_useDurability) {
                float max = data.GetMaxDurability();
                // Durability is a percentage clamped to 0..100, and a max of 0 skips it to avoid
                // dividing by zero. Example: 150 of 200 gives 75.
                if (max > 0f) parts.Add(Loc.T("hover_durability", Mathf.RoundToInt(Mathf.Clamp01(data.m_durability / max) * 100f)));
            }
            Insert(ref __result, Line(string.Join(", ", parts.ToArray())));
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Pickable), "GetHoverText")]
        private static void PickableStats(Pickable __instance, ref string __result) {
            // A picked pickable gets no line, since there is nothing to gather yet.
            if (!Kind(Plugin.HoverStatsPickables) || __instance == null || PickedOf == null || string.IsNullOrEmpty(__result) || PickedOf(__instance) ||
                __instance.m_itemPrefab == null) return;
            var drop = __instance.m_itemPrefab.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) return;
            // The yield shows at least 1, even when m_amount is 0.
            string line = Loc.T("hover_gives", Mathf.Max(1, __instance.m_amount), Localize(drop.m_itemData.m_shared.m_name));

            if (__instance.m_respawnTimeMinutes > 0f) {
                // The regrow time uses the same RegrowMultiplier that ScaleRegrow applies, so the
                // tooltip matches the patched respawn. Example: 60 minutes at 2 gives 120 minutes,
                // passed to Spell as 7200 seconds.
                float minutes = __instance.m_respawnTimeMinutes * GrowthPatches.RegrowMultiplier(__instance);
                line += ", " + Loc.T("hover_regrows", FermenterTimerPatches.Spell(minutes * 60f));
            }
            Insert(ref __result, Line(line));
        }

        [HarmonyPostfix]
        [HarmonyPriority(Priority.Low)]
        [HarmonyPatch(typeof(Container), "GetHoverText")]
        private static void ContainerStats(Container __instance, ref string __result) {
            // A container behind a ward the player cannot access gets no stats, so its contents
            // stay hidden.
            if (!Kind(Plugin.HoverStatsContainers) || __instance == null || string.IsNullOrEmpty(__result) ||
                (__instance.m_checkGuardStone && !PrivateArea.CheckAccess(__instance.transform.position, 0f, false, false))) return;
            var inventory = __instance.GetInventory();
            if (inventory == null) return;
            int capacity = inventory.GetWidth() * inventory.GetHeight();
            if (capacity <= 0) return;
            // Shows at most five top items. A missing setting gives none.
            int top = Plugin.HoverStatsTopItems == null ? 0 : Mathf.Clamp(Plugin.HoverStatsTopItems.Value, 0, 5);
            var view = ChestView != null ? ChestView(__instance) : null;
            var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            string language = Localization.instance != null ? Localization.instance.GetSelectedLanguage() : null;

            // A cache hit needs a live ZDO. Containers without one are rebuilt on every hover.
            if (zdo != null && _statsText != null && ReferenceEquals(_statsFor, __instance) && _statsRevision == zdo.DataRevision &&
                _statsTop == top && _statsLanguage == language) {
                Insert(ref __result, Line(_statsText));
                return;
            }

            // Used slots are the grid size minus empty slots, floored at 0. Example: a 4 by 8 grid
            // with 20 empty slots gives 12 of 32.
            string text = Loc.T("hover_slots", Mathf.Max(0, capacity - inventory.GetEmptySlots()), capacity);

            if (top > 0 && inventory.NrOfItems() > 0) {
                Counts.Clear();
                foreach (var item in inventory.GetAllItems()) {
                    if (item == null || item.m_shared == null) continue;
                    // Stacks are summed by shared name. Example: stacks of 50 and 30 of one item
                    // count as 80.
                    Counts.TryGetValue(item.m_shared.m_name, out int count);
                    Counts[item.m_shared.m_name] = count + item.m_stack;
                }
                // The largest totals come first, and only the first top of them are kept.
                var summary = Counts.OrderByDescending(pair => pair.Value).Take(top)
                    .Select(pair => Localize(pair.Key) + " x" + pair.Value);
                text += "\n" + string.Join(", ", summary.ToArray());
                Counts.Clear();
            }

            // Without a ZDO the owner is stored as null, so this text is never taken as a cache
            // hit.
            _statsFor = zdo != null ? __instance : null;
            _statsRevision = zdo != null ? zdo.DataRevision : 0U;
            _statsTop = top;
            _statsLanguage = language;
            _statsText = text;
            Insert(ref __result, Line(text));
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(CraftingStation), "GetHoverText")]
        private static void StationStats(CraftingStation __instance, ref string __result) {
            // Station detail shows only while the local player is within the station's use
            // distance.
            if (!Kind(Plugin.HoverStatsStations) || __instance == null || string.IsNullOrEmpty(__result) ||
                Player.m_localPlayer == null || !__instance.InUseDistance(Player.m_localPlayer)) return;
            Insert(ref __result, Line(Loc.T("hover_station", __instance.GetLevel(true), __instance.GetExtentionCount(true))));
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "GetHoverText")]
        private static void CreatureStats(Character __instance, ref string __result) {
            // Players and dead creatures are skipped.
            if (!Kind(Plugin.HoverStatsCreatures) || __instance == null || __instance is Player || __instance.IsDead()) return;
            float max = __instance.GetMaxHealth();
            if (max <= 0f) return;

            // Health rounds up, so 12.3 shows as 13.
            string line = Loc.T("hover_health", Mathf.CeilToInt(Mathf.Max(0f, __instance.GetHealth())), Mathf.CeilToInt(max));
            // A level 1 creature has no stars, and level 3 shows two.
            int stars = __instance.GetLevel() - 1;
            if (stars > 0) line = Loc.Plural("hover_stars", stars) + ", " + line;
            // When the game gave no hover text, the line follows the creature's localized hover
            // name.
            if (string.IsNullOrEmpty(__result)) __result = Localize(__instance.GetHoverName()) + Line(line);
            else Insert(ref __result, Line(line));
        }

        /// <summary>
        /// Runs after Hud.UpdateCrosshair has its own text in place and
        /// appends the condition of the piece under the cursor.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Low)]
        [HarmonyPatch(typeof(Hud), "UpdateCrosshair")]
        private static void PieceStats(Hud __instance, Player player) {
            if (!Kind(Plugin.HoverStatsPieces) || __instance == null || player == null || __instance.m_hoverName == null) return;
            var hoverObject = player.GetHoverObject();
            // Characters and item drops are skipped, because their own hover patches above already
            // add a line for them.
            if (hoverObject == null || hoverObject.GetComponentInParent<Character>() != null ||
                hoverObject.GetComponentInParent<ItemDrop>() != null) return;
            var piece = hoverObject.GetComponentInParent<WearNTear>();
            if (piece == null) return;
            var view = piece.GetComponent<ZNetView>();
            // A piece without a valid network view is skipped.
            if (view == null || !view.IsValid()) return;

            string line = Loc.T("hover_piece_health", Mathf.RoundToInt(Mathf.Clamp01(piece.GetHealthPercentage()) * 100f));
            float maxSupport = MaxSupportOf != null ? MaxSupportOf(piece) : 0f;
            // Support is shown only for pieces that use support and have a positive maximum.
            // Example: support 30 of 120 shows 25.
            if (piece.m_supports && maxSupport > 0f && SupportOf != null) {
                line += ", " + Loc.T("hover_piece_support", Mathf.RoundToInt(Mathf.Clamp01(SupportOf(piece) / maxSupport) * 100f));
            }

            string current = __instance.m_hoverName.text;
            string wrapped = "<color=#C8C0B0><size=14>" + line + "</size></color>";
            // When the HUD text is empty the line stands alone; otherwise it goes on a new line
            // below the game's text.
            __instance.m_hoverName.text = string.IsNullOrEmpty(current) ? wrapped : current + "\n" + wrapped;
        }
    }
}
