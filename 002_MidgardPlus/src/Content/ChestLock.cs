using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using UnityEngine;

namespace MidgardPlus.Content;

/// <summary>
/// Lets you keep your own chests shut.
/// <para>
/// A chest the player built can be marked as locked with a key; the mark is a flag on the chest's ZDO, and
/// <see cref="Locked"/> is what the rest of the mod asks.
/// </para>
/// <para>
/// The key only works on a chest the local player placed themselves, never on a body or a tombstone, and not
/// while the chest is open for anyone, here or through shared storage.
/// </para>
/// </summary>
[HarmonyPatch]
internal static class ChestLock {
    /// <summary>The feature itself.</summary>
    internal static Synced<bool> Enabled;

    /// <summary>The key, taken from the Hotkeys page like every other key this mod uses.</summary>
    internal static ConfigEntry<KeyboardShortcut> Key;

    /// <summary>The ZDO field the marker lives in. Name-spaced, and never read by the game itself.</summary>
    internal const string LockedKey = "MP_ChestLocked";

    internal static bool On => Enabled != null && Enabled.Value;

    private static bool KeySet => Key != null && Key.Value.MainKey != KeyCode.None;

    /// <summary>Whether this chest is marked as private to other players.</summary>
    internal static bool Locked(Container chest) {
        // With the feature off, every chest reads as unlocked, while the flag stays on the ZDO.
        if (!On || chest == null) { return false; }
        ZNetView view = chest.GetComponent<ZNetView>();
        return view != null && view.IsValid() && view.GetZDO().GetBool(LockedKey, false);
    }

    /// <summary>The piece the chest is, on itself or a parent.</summary>
    private static Piece PieceOf(Container chest) {
        return chest.GetComponent<Piece>() ?? chest.GetComponentInParent<Piece>();
    }

    private static bool Mine(Container chest, Player player) {
        if (chest == null || player == null) { return false; }
        // Bodies and tombstones carry a container too, but are never lockable.
        if (chest.GetComponent<Character>() != null || chest.GetComponent<TombStone>() != null) { return false; }
        Piece piece = PieceOf(chest);
        // Only a player-placed piece whose creator id is this player's counts as theirs.
        return piece != null && piece.IsPlacedByPlayer() && piece.GetCreator() == player.GetPlayerID();
    }

    [HarmonyPostfix, HarmonyPriority(Priority.Low), HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
    private static void HoverText(Container __instance, ref string __result) {
        // An empty hover text means the game shows nothing, so nothing is appended.
        if (!On || string.IsNullOrEmpty(__result)) { return; }

        bool locked = Locked(__instance);
        if (locked) { __result += "\n" + Loc.T("chestlock_locked"); }

        // The locked line is shown to everyone; the lock or unlock hint only to the chest's
        // builder.
        if (!KeySet || !Mine(__instance, Player.m_localPlayer)) { return; }
        __result += "\n" + Loc.T(locked ? "chestlock_unlock_hint" : "chestlock_lock_hint", Key.Value.ToString());
    }

    [HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.Update))]
    private static void LockKey(Player __instance) {
        if (!On || !KeySet || __instance != Player.m_localPlayer) { return; }
        if (!Shortcuts.Down(Key.Value)) { return; }
        // Ignored while another window or the text box is open, so typing the key elsewhere does
        // not toggle locks.
        if (Ui.Busy() || TextInput.instance != null && TextInput.IsVisible()) { return; }

        GameObject hover = __instance.GetHoverObject();
        Container chest = hover != null ? hover.GetComponentInParent<Container>() : null;
        if (chest == null) { return; }

        if (!Mine(chest, __instance)) {
            // Someone else's chest, and not ours to lock. Saying nothing would look like a dead key.
            __instance.Message(MessageHud.MessageType.Center, Loc.T("chestlock_not_yours"));
            return;
        }

        ZNetView view = chest.GetComponent<ZNetView>();
        if (view == null || !view.IsValid()) { return; }
        // A chest someone has open, here or through shared storage, cannot change state.
        if (chest.IsInUse() || SharedChests.InUseAnywhere(chest)) {
            __instance.Message(MessageHud.MessageType.Center, "$msg_inuse");
            return;
        }

        if (!view.IsOwner()) { view.ClaimOwnership(); }
        // Ownership may not be granted straight away; the write is skipped rather than made on a
        // ZDO this client does not own.
        if (!view.IsOwner()) { return; }

        // A toggle: the new value is the opposite of the stored one, with unset counting as
        // unlocked.
        bool now = !view.GetZDO().GetBool(LockedKey, false);
        view.GetZDO().Set(LockedKey, now);
        // State the new state plainly.
        __instance.Message(MessageHud.MessageType.Center, Loc.T(now ? "chestlock_now_locked" : "chestlock_now_open"));
    }
}
