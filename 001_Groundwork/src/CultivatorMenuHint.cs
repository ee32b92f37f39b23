/*
 * Shows a one-line hint in the build menu while the cultivator is in use, naming the remove
 * binding and what removal uproots. A Harmony postfix on BuildUi.OpenBuildMenu keeps one shared
 * instance under the tab container's parent, copies font styling from an existing hint text, and
 * rebuilds the instance when the container changes. On every LateUpdate, Refresh hides the hint
 * while the tabs are open or the tool cannot remove pieces. Otherwise it rewrites the text only
 * when the hint is marked dirty, the wild-removal state changes or the language changes. Input
 * layout changes mark it dirty while it is enabled.
 */
using HarmonyLib;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Groundwork {
internal sealed class CultivatorMenuHint : MonoBehaviour {
    private const float MouseIconSize = 44f;
    private static CultivatorMenuHint _instance;
    private RectTransform _tabs;
    private TextMeshProUGUI _text;
    private Image _icon;
    private bool _dirty;
    private bool _wild;
    private string _language;

    private void Initialize(RectTransform tabs, TMP_Text template) {
        _tabs = tabs;
        var root = (RectTransform)transform;
        root.anchorMin = new Vector2(0f, 0.5f);
        root.anchorMax = new Vector2(1f, 0.5f);
        // The row is 80 units narrower than its parent and as tall as the mouse icon, centred
        // vertically and raised 8 units.
        root.sizeDelta = new Vector2(-80f, MouseIconSize);
        root.anchoredPosition = new Vector2(0f, 8f);

        GameObject iconObject = new GameObject("RemoveKey", typeof(RectTransform), typeof(Image));
        _icon = iconObject.GetComponent<Image>();
        _icon.transform.SetParent(root, false);
        _icon.raycastTarget = false;
        _icon.preserveAspect = true;
        RectTransform icon = _icon.rectTransform;
        // Pins the icon to the left edge at mid-height, so the text inset set in Refresh clears
        // it.
        icon.pivot = icon.anchorMax = icon.anchorMin = new Vector2(0f, 0.5f);
        icon.anchoredPosition = Vector2.zero;
        icon.sizeDelta = new Vector2(MouseIconSize, MouseIconSize);

        GameObject textObject = new GameObject("Action", typeof(RectTransform));
        textObject.transform.SetParent(root, false);
        _text = textObject.AddComponent<TextMeshProUGUI>();
        _text.font = template.font;
        _text.fontSharedMaterial = template.fontSharedMaterial;
        _text.spriteAsset = template.spriteAsset;
        _text.color = template.color;
        _text.fontSize = 24f;
        _text.alignment = TextAlignmentOptions.MidlineLeft;
        _text.overflowMode = TextOverflowModes.Ellipsis;
        _text.textWrappingMode = TextWrappingModes.NoWrap;
        _text.raycastTarget = false;
        _text.rectTransform.anchorMin = Vector2.zero;
        _text.rectTransform.anchorMax = Vector2.one;
        // offsetMin is left to Refresh, which sets it from the input mode.
        _text.rectTransform.offsetMax = Vector2.zero;
    }

    private void OnEnable() {
        ZInput.OnInputLayoutChanged += Invalidate;
        Invalidate();
    }

    private void OnDisable() {
        ZInput.OnInputLayoutChanged -= Invalidate;
    }

    private void Invalidate() {
        _dirty = true;
    }

    private void LateUpdate() {
        Refresh();
    }

    private void Refresh() {
        Player player = Player.m_localPlayer;
        // While the tabs are hidden, the natural-removal config is refreshed every frame before
        // HasNaturalRemovalTargets is read below.
        if (player && !_tabs.gameObject.activeSelf) {
            CultivationSystem.RefreshNaturalRemovalConfig();
        }

        PieceTable buildTool = player ? player.GetBuildTool() : null;
        if (!buildTool || _tabs.gameObject.activeSelf || !buildTool.m_canRemovePieces) {
            _text.enabled = _icon.enabled = false;
            // Marking the hint dirty while hidden makes its text rebuild as soon as it shows
            // again.
            _dirty = true;
            return;
        }

        bool wild = CultivationSystem.HasNaturalRemovalTargets;
        string language = Localization.instance?.GetSelectedLanguage();
        // Skips the rebuild when nothing that affects the text has changed since the last one.
        if (!_dirty && _wild == wild && _language == language) {
            return;
        }

        _dirty = false;
        _wild = wild;
        _language = language;
        bool joystick = ZInput.IsGamepadActive();
        string action = ZInput.instance.GetBoundKeyString(joystick ? "JoyRemove" : "Remove", true);
        // The right-mouse icon is taken once from the minimap's keyboard hint, and only if that
        // sprite is named mouse3_icon. Until it is found, the hint falls back to the key name in
        // text.
        if (!_icon.sprite && !joystick && action == "$button_mouse2" && Minimap.instance && Minimap.instance.m_largeRoot) {
            Transform hint = Minimap.instance.m_largeRoot.transform.Find("KeyHints/keyboard_hints/PingPanel/keyboard_hint");
            Sprite mouse = hint ? hint.GetComponent<Image>()?.sprite : null;
            if (mouse && mouse.name == "mouse3_icon") {
                _icon.sprite = mouse;
            }
        }

        // Icon mode applies only to a keyboard bound to right mouse with the icon found. It shows
        // the label alone with the icon to its left, and otherwise the localized key name is
        // prefixed.
        bool keyboard = !joystick && action == "$button_mouse2" && _icon.sprite;
        _icon.enabled = keyboard;
        _text.enabled = action.Length > 0;
        string label = wild
            ? GroundworkLocalization.Text("groundwork_uproot_hint_wild", "Uproot planted forage and some wild forage")
            : GroundworkLocalization.Text("groundwork_uproot_hint", "Uproot planted forage");
        _text.text = keyboard ? label : (Localization.instance?.Localize(action) ?? action) + "  " + label;
        // Examples: icon mode gives an inset of 0+44=44, gamepad gives 32, and keyboard without
        // the icon gives 0.
        float inset = joystick ? 32f : 0f;
        if (keyboard) {
            inset += MouseIconSize;
        }
        _text.rectTransform.offsetMin = new Vector2(inset, 0f);
    }

    internal static void Clear() {
        if (_instance) {
            // Deactivating first hides the hint and runs OnDisable at once, because Destroy only
            // takes effect later in the frame.
            _instance.gameObject.SetActive(false);
            Destroy(_instance.gameObject);
        }
        _instance = null;
    }

    [HarmonyPatch(typeof(BuildUi), nameof(BuildUi.OpenBuildMenu))]
    private static class OpenMenu {
        private static void Postfix(RectTransform ___m_tabContainer) {
            Player player = Player.m_localPlayer;
            // When the cultivator is not in use or the PlantEverything compat is active, the hint
            // is hidden rather than destroyed.
            if (!player || !CultivationSystem.IsUsingCultivator(player) || PlantEverythingCompatSystem.IsActive) {
                if (_instance) _instance.gameObject.SetActive(false);
                return;
            }
            // A different tab container means the menu was rebuilt, so the old hint is dropped and
            // a new one is made.
            if (!_instance || _instance._tabs != ___m_tabContainer) {
                Clear();
                Transform panel = ___m_tabContainer.parent;
                TMP_Text template = panel.Find("InputHelp/MK hints/Left/Text")?.GetComponent<TMP_Text>();
                if (!template && Hud.instance) {
                    template = Hud.instance.m_pieceDescription;
                }
                // Without a template that has a font, no hint is created.
                if (!template || !template.font) {
                    return;
                }
                GameObject hint = new GameObject("Groundwork_CultivatorMenuHint", typeof(RectTransform));
                // The object stays inactive until Initialize has set the fields that Refresh and
                // LateUpdate read.
                hint.SetActive(false);
                hint.transform.SetParent(panel, false);
                _instance = hint.AddComponent<CultivatorMenuHint>();
                _instance.Initialize(___m_tabContainer, template);
            }
            _instance.gameObject.SetActive(true);
            _instance.Invalidate();
            // Refreshing immediately shows correct text on the frame the menu opens.
            _instance.Refresh();
        }
    }
}
}
