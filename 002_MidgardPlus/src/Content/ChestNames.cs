using System;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using UnityEngine;

namespace MidgardPlus.Content;

/// <summary>
/// Names for chests, picked by the player and kept with the chest.
/// <para>
/// The name is a string on the chest's ZDO. It replaces the chest's hover name, the first line of its hover text
/// and the title of the container panel, and is set with the game's own text box on a key of its own.
/// </para>
/// </summary>
[HarmonyPatch]
internal static class ChestNames {
    /// <summary>The switch.</summary>
    internal static Synced<bool> Enabled;

    /// <summary>The key, configured on the Hotkeys page like every other key this mod uses.</summary>
    internal static ConfigEntry<KeyboardShortcut> Key;

    /// <summary>The ZDO field the name lives in. Name-spaced, and never read by the game itself.</summary>
    private const string NameKey = "MP_ChestName";

    /// <summary>The longest name kept. A target that wants a paragraph is describing the chest, not naming it.</summary>
    private const int Longest = 32;

    /// <summary>
    /// Null when the field cannot be found; PanelTitle then does nothing.
    /// </summary>
    private static readonly AccessTools.FieldRef<InventoryGui, Container> Current =
        SafeAccess.FieldRef<InventoryGui, Container>("m_currentContainer");

    /// <summary>
    /// Null when the method cannot be bound; the access check is then skipped and only the guard
    /// stone check remains.
    /// </summary>
    private static readonly Func<Container, long, bool> ChestAllows =
        SafeAccess.Call<Func<Container, long, bool>>(typeof(Container), "CheckAccess", typeof(long));

    private static bool On => Enabled != null && Enabled.Value;

    /// <summary>The name on a chest, or null when it has none.</summary>
    internal static string Read(ZNetView view) {
        if (!On || view == null || !view.IsValid()) { return null; }
        string saved = view.GetZDO().GetString(NameKey, "");
        // Blank or whitespace names count as no name, so clearing the text box removes the name.
        return string.IsNullOrWhiteSpace(saved) ? null : saved;
    }

    /// <summary>The name on a chest, or null when it has none.</summary>
    internal static string NameOf(Container chest) {
        return chest == null ? null : Read(chest.GetComponent<ZNetView>());
    }

    private static string Clean(string text) {
        // Angle brackets would be read as rich-text tags, and a line break would split the hover text.
        text = (text ?? "").Replace("<", "").Replace(">", "").Replace("\n", " ").Replace("\r", " ").Trim();
        // Cut to 32 characters after cleaning, so the stored name never exceeds the text box
        // limit.
        return text.Length <= Longest ? text : text.Substring(0, Longest);
    }

    private static void Write(ZNetView view, string text) {
        if (!On || view == null || !view.IsValid()) { return; }
        // Ownership may not be granted straight away; the write is skipped rather than made on a
        // ZDO this client does not own.
        if (!view.IsOwner()) { view.ClaimOwnership(); }
        if (!view.IsOwner()) { return; }

        string clean = Clean(text);
        // An empty cleaned string is still stored, and Read turns it back into no name.
        view.GetZDO().Set(NameKey, clean);

        Player local = Player.m_localPlayer;
        if (local != null) {
            local.Message(MessageHud.MessageType.Center,
                clean.Length == 0 ? Loc.T("qol_chest_unnamed") : Loc.T("qol_chest_named", clean));
        }
    }

    /// <summary>Whether the chest answers to the given name.</summary>
    internal static bool Matches(Container chest, string shared) {
        return StorageRoutes.NamedFor(chest, shared);
    }

    [HarmonyPostfix, HarmonyPatch(typeof(Container), nameof(Container.GetHoverName))]
    private static void HoverName(Container __instance, ref string __result) {
        // Runs without its own On check; Read returns null while the feature is off, so the game's
        // name is kept.
        string saved = NameOf(__instance);
        if (saved != null) { __result = saved; }
    }

    [HarmonyPostfix, HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
    private static void HoverText(Container __instance, ref string __result) {
        string saved = NameOf(__instance);
        if (saved == null || string.IsNullOrEmpty(__result) || Localization.instance == null) { return; }

        // When the hover text starts with the chest's own name, that line is replaced rather than one more stacked
        // on top of it.
        string category = Localization.instance.Localize(__instance.m_name);
        // An empty localized name would match every hover text, so it falls back to putting the
        // name on its own line.
        if (category.Length > 0 && __result.StartsWith(category, StringComparison.Ordinal)) {
            __result = saved + __result.Substring(category.Length);
        } else {
            __result = saved + "\n" + __result;
        }
        if (Key != null && Key.Value.MainKey != KeyCode.None) {
            __result += "\n" + Loc.T("qol_chest_rename_hint", Key.Value.ToString());
        }
    }

    // The panel's title is written by the game whenever the container panel updates, so the name is put back
    // after it, and only when it differs.
    [HarmonyPostfix, HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateContainer))]
    private static void PanelTitle(InventoryGui __instance) {
        if (!On || Current == null || __instance.m_containerName == null) { return; }
        string saved = NameOf(Current(__instance));
        // Compared before writing, so the text is not reassigned on every panel update.
        if (saved != null && __instance.m_containerName.text != saved) {
            __instance.m_containerName.text = saved;
        }
    }

    /// <summary>
    /// The local player, looking at a chest someone placed, asking what it should be called.
    /// </summary>
    /// <remarks>
    /// The chest's own access check and the guard stone check are asked first, so a chest the player could not
    /// open cannot be renamed either.
    /// </remarks>
    [HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.Update))]
    private static void RenameKey(Player __instance) {
        if (!On || Key == null || __instance != Player.m_localPlayer || Key.Value.MainKey == KeyCode.None) { return; }
        if (!Shortcuts.Down(Key.Value)) { return; }
        if (Ui.Busy() || TextInput.instance != null && TextInput.IsVisible()) { return; }

        GameObject hover = __instance.GetHoverObject();
        Container chest = hover != null ? hover.GetComponentInParent<Container>() : null;
        if (chest == null) { return; }

        ZNetView view = chest.GetComponent<ZNetView>();
        Piece piece = chest.GetComponent<Piece>() ?? chest.GetComponentInParent<Piece>();
        // Only player-placed pieces with a live network view can be named.
        if (view == null || !view.IsValid() || piece == null || !piece.IsPlacedByPlayer()) { return; }

        // A name belongs to a built thing, never a creature.
        if (chest.GetComponent<Character>() != null) { return; }

        // Refused with the game's own cannot-open message, so renaming needs the same access as
        // opening.
        if (ChestAllows != null && !ChestAllows(chest, __instance.GetPlayerID())
            || chest.m_checkGuardStone && !PrivateArea.CheckAccess(chest.transform.position, 0f, true, false)) {
            __instance.Message(MessageHud.MessageType.Center, "$msg_cantopen");
            return;
        }

        if (TextInput.instance != null) {
            // The text box is given the same 32 character limit that Clean enforces.
            TextInput.instance.RequestText(new Asker { View = view }, Loc.T("qol_chest_rename_topic"), Longest);
        }
    }

    /// <summary>Hands the game's text box what is on the chest, and takes back whatever is typed into it.</summary>
    private sealed class Asker : TextReceiver {
        /// <summary>
        /// The chest's view, kept so the answer is written to the chest that was hovered when the
        /// box opened.
        /// </summary>
        public ZNetView View;

        public string GetText() {
            return ChestNames.Read(View) ?? "";
        }

        public void SetText(string text) {
            ChestNames.Write(View, text);
        }
    }
}
