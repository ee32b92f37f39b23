/*
 * Runs as a Harmony postfix on every Minimap.Update. It reads the remembered choice once, builds
 * the switch the first time the large map is up, and builds it again when a new Minimap instance
 * appears. Every frame after that, it shows or hides the switch to follow the option and turns the
 * pin-name root on or off. A click calls Flip, which toggles the state, saves it and has Paint
 * recolour the button. If anything throws, the error is logged once and the names are put back on.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace MidgardPlus.Content;

/// <summary>
/// Switch beside the large map's pin filters for whether its pins show their
/// names. The choice is remembered in the player's preferences.
///
/// The switch is a clone of the rightmost pin-filter button, emptied of its
/// children and scripts, placed after it and labelled with a text from
/// Jotunn's GUI manager. Hiding the names turns off m_pinNameRootLarge, the
/// root the map draws the pin names under.
/// </summary>
[HarmonyPatch]
internal static class MapPinNames
{
    internal static PlayerOption<bool> Enabled;

    /// <summary>Preference key for the hidden state.</summary>
    private const string Remembered = "MidgardPlus_MapPinNamesHidden";

    private static GameObject _button;
    private static Image _back;
    /// <summary>
    /// The Minimap the switch was cloned into; a different instance in Keep triggers a rebuild.
    /// </summary>
    private static Minimap _builtFor;
    private static bool _hidden;
    private static bool _loaded;
    private static bool _failed;

    private static bool On => Enabled != null && Enabled.Value;

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Minimap), "Update")]
    private static void Keep(Minimap __instance)
    {
        try
        {
            if (!_loaded)
            {
                _loaded = true;
                // Any stored value other than 1, including the default 0, means names are shown.
                _hidden = PlayerPrefs.GetInt(Remembered, 0) == 1;
            }

            bool on = On;
            // Build is only reached in Large mode; if it gives up, _button stays null and the next
            // large-map frame tries again.
            if (on && (_button == null || _builtFor != __instance)
                && __instance.m_mode == Minimap.MapMode.Large)
                Build(__instance);
            if (_button != null && _button.activeSelf != on)
                _button.SetActive(on);

            // With the option off, names always show, but _hidden is kept for when it comes back
            // on.
            bool hide = on && _hidden;
            var root = __instance.m_pinNameRootLarge;
            // Only writes when the root's state differs from the wanted one, so it does not toggle
            // the root every frame.
            if (root != null && root.gameObject.activeSelf == hide)
                root.gameObject.SetActive(!hide);
        }
        catch (Exception e)
        {
            if (!_failed)
            {
                _failed = true;
                Plugin.Log.LogError("The map pin name switch tripped up. Pin names stay as the game shows them, and this is only logged once. "
                    + e?.ToString());
            }

            // Names are shown again whatever went wrong, so a failure never leaves them hidden.
            if (__instance != null && __instance.m_pinNameRootLarge != null
                && !__instance.m_pinNameRootLarge.gameObject.activeSelf)
                __instance.m_pinNameRootLarge.gameObject.SetActive(true);
        }
    }

    /// <summary>Builds the switch next to the last pin-filter button.</summary>
    private static void Build(Minimap map)
    {
        if (_button != null)
        {
            UnityEngine.Object.Destroy(_button);
            _button = null;
        }

        _builtFor = map;
        var rows = new List<RectTransform>();
        foreach (var icon in new[]
                 {
                     map.m_selectedIcon0, map.m_selectedIcon1, map.m_selectedIcon2, map.m_selectedIcon3,
                     map.m_selectedIcon4, map.m_selectedIconDeath, map.m_selectedIconBoss
                 })
        {
            var slot = icon != null ? icon.transform.parent as RectTransform : null;
            // Only slots that share the first slot's parent are kept, so the x positions compared
            // below are all in one container.
            if (slot != null && (rows.Count == 0 || slot.parent == rows[0].parent))
                rows.Add(slot);
        }

        // Two slots are needed to measure the spacing used below.
        if (rows.Count < 2 || GUIManager.Instance == null)
            return;

        // Sorted by x so that last is the rightmost slot. For example, with before at x=100 and
        // last at 140, the new button lands at 180 when no layout group places it.
        rows.Sort((a, b) => a.anchoredPosition.x.CompareTo(b.anchoredPosition.x));
        var last = rows[rows.Count - 1];
        var before = rows[rows.Count - 2];

        var button = UnityEngine.Object.Instantiate(last.gameObject, last.parent, false);
        button.name = "MidgardPlusPinNames";
        // Goes back to front because each removal shifts the indices of the children after it.
        for (int i = button.transform.childCount - 1; i >= 0; i--)
            UnityEngine.Object.DestroyImmediate(button.transform.GetChild(i).gameObject);
        foreach (var script in button.GetComponents<MonoBehaviour>())
        {
            // Only these components survive the clone; any other MonoBehaviour copied from the
            // filter slot is removed.
            if (!(script is Image) && !(script is Button) && !(script is UITooltip)
                && !(script is LayoutElement))
                UnityEngine.Object.DestroyImmediate(script);
        }

        var rect = (RectTransform)button.transform;
        if (last.parent != null && last.parent.GetComponent<LayoutGroup>() != null)
            rect.SetSiblingIndex(last.GetSiblingIndex() + 1);
        else
            rect.anchoredPosition = last.anchoredPosition
                + new Vector2(last.anchoredPosition.x - before.anchoredPosition.x, 0f);

        var gui = GUIManager.Instance;
        var middle = new Vector2(0.5f, 0.5f);
        var label = gui.CreateText("Aa", rect, middle, middle, Vector2.zero, gui.AveriaSerifBold, 18,
            Color.white, true, Color.black, rect.rect.width, rect.rect.height, false);
        var text = label != null ? label.GetComponent<Text>() : null;
        if (text != null)
        {
            text.alignment = TextAnchor.MiddleCenter;
            // Without this, the text would catch clicks meant for the button underneath it.
            text.raycastTarget = false;
        }

        _back = button.GetComponent<Image>();
        var click = button.GetComponent<Button>();
        if (click == null)
        {
            click = button.AddComponent<Button>();
            click.targetGraphic = _back;
        }

        // A fresh event drops the listeners copied from the cloned filter, so a click only calls
        // Flip.
        click.onClick = new Button.ButtonClickedEvent();
        click.onClick.AddListener(Flip);

        var tooltip = button.GetComponent<UITooltip>();
        if (tooltip != null)
            tooltip.m_text = Loc.T("mappins_tooltip");

        _button = button;
        Paint();
    }

    /// <summary>Toggles the hidden state and remembers it.</summary>
    private static void Flip()
    {
        _hidden = !_hidden;
        PlayerPrefs.SetInt(Remembered, _hidden ? 1 : 0);
        Paint();
    }

    /// <summary>Greys the switch while names are hidden.</summary>
    private static void Paint()
    {
        if (_back != null)
            _back.color = _hidden ? Color.gray : Color.white;
    }
}
