/*
 * Adds an in-game panel for turning saga photos on or off, rebinding the photo shortcut and
 * turning adventure reporting on or off. The panel opens with F7 or from a button placed after the
 * pause menu's settings entry. Update runs it all each frame: it adds the pause-menu button once
 * the menu exists, toggles the panel on F7 and closes it on Escape. While listening for a new
 * shortcut, it takes the next allowed key plus any held Ctrl/Alt/Shift. The panel is built on
 * first open, and each toggle writes its config entry and saves the file at once. BlocksScreenshot
 * tells the screenshot component to ignore its key while the panel is open, while listening, on an
 * F7 press, or for half a second after closing or rebinding.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace PRILETIA.Valheim.SkillReporter;

public sealed class SagaPhotoSettings : MonoBehaviour
{
    ConfigFile? _config;
    ConfigEntry<bool>? _enabled;
    ConfigEntry<KeyboardShortcut>? _key;
    ConfigEntry<bool>? _adventure;
    Text? _adventureLabel;
    ManualLogSource? _logger;
    GameObject? _panel;
    GameObject? _menuButton;
    Text? _enabledLabel, _keyLabel, _status;
    /// <summary>
    /// _blocked records that this component turned on GUI input blocking, so ReleaseInput undoes it
    /// only once; _returnToMenu remembers whether the panel was opened from the pause menu so Close
    /// can show that menu again.
    /// </summary>
    bool _listening, _blocked, _returnToMenu;
    /// <summary>
    /// Real-time moment before which BlocksScreenshot stays true, so the key press that just closed
    /// the panel or was just bound isn't also taken as a capture.
    /// </summary>
    float _suppressUntil;

    /// <summary>
    /// F7 is checked directly so the frame that opens the panel is already blocked, whichever
    /// component's Update runs first.
    /// </summary>
    public bool BlocksScreenshot => IsOpen || _listening || UnityEngine.Input.GetKeyDown(KeyCode.F7) || Time.realtimeSinceStartup < _suppressUntil;
    private bool IsOpen => _panel != null && _panel.activeSelf;

    public void Initialize(ConfigFile config, ConfigEntry<bool> enabled, ConfigEntry<KeyboardShortcut> key, ManualLogSource logger)
    {
        _config = config; _enabled = enabled; _key = key; _logger = logger;
        _adventure = config.Bind("AdventureReporting", "Enabled", true, "Share aggregated biome visits, approximate distance on foot, crafted items and death categories with the connected ZALNERO server. No coordinates, inventory or chat. Toggle in F7 menu.");
    }

    void Update()
    {
        if (_config == null || GUIManager.IsHeadless()) return;
        // If the panel was destroyed while input was blocked, the block is lifted here so the game
        // doesn't stay frozen.
        if (_blocked && _panel == null) ReleaseInput();
        // Tried every frame until the pause menu and custom GUI layer exist; AddPauseButton can
        // still return without a button, and then the next frame tries again.
        if (Menu.instance != null && _menuButton == null && GUIManager.CustomGUIFront != null) AddPauseButton();
        if (_listening)
        {
            if (UnityEngine.Input.GetKeyDown(KeyCode.Escape)) { _listening = false; Refresh("Tastevalg annulleret."); return; }
            // Nothing was pressed this frame, so the scan over every KeyCode is skipped.
            if (!UnityEngine.Input.anyKeyDown) return;
            foreach (KeyCode key in Keys)
            {
                // Takes the first allowed key pressed this frame in enum order; modifiers never
                // pass AllowedKey, so Ctrl+P is stored as P with LeftControl as a modifier.
                if (!AllowedKey(key) || !UnityEngine.Input.GetKeyDown(key)) continue;
                // Listening stays on, so another key can still be pressed.
                if (key == KeyCode.F7) { Refresh("F7 er reserveret til denne menu. Vælg en anden tast."); return; }
                var modifiers = new System.Collections.Generic.List<KeyCode>();
                foreach (KeyCode modifier in new[] { KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftAlt, KeyCode.RightAlt, KeyCode.LeftShift, KeyCode.RightShift })
                    if (UnityEngine.Input.GetKey(modifier)) modifiers.Add(modifier);
                _key!.Value = new KeyboardShortcut(key, modifiers.ToArray());
                _listening = false; _suppressUntil = Time.realtimeSinceStartup + .5f; Save();
                return;
            }
            return;
        }
        if (UnityEngine.Input.GetKeyDown(KeyCode.F7)) { if (IsOpen) Close(); else Open(false); return; }
        if (IsOpen && UnityEngine.Input.GetKeyDown(KeyCode.Escape)) Close();
    }

    private static readonly KeyCode[] Keys = (KeyCode[])System.Enum.GetValues(typeof(KeyCode));
    /// <summary>
    /// Accepts codes 8 through 319 except Escape, which cancels, the Ctrl/Alt/Shift keys, which are
    /// recorded as modifiers instead, and the Apple and Windows keys.
    /// </summary>
    private static bool AllowedKey(KeyCode key) =>
        (int)key >= 8 && (int)key <= 319 &&
        key != KeyCode.Escape && key != KeyCode.LeftControl && key != KeyCode.RightControl &&
        key != KeyCode.LeftAlt && key != KeyCode.RightAlt && key != KeyCode.LeftShift &&
        key != KeyCode.RightShift && key != KeyCode.LeftApple && key != KeyCode.RightApple &&
        key != KeyCode.LeftWindows && key != KeyCode.RightWindows;

    private void AddPauseButton()
    {
        Menu menu = Menu.instance;
        // The settings button is the anchor for placement; without it nothing is created and
        // Update retries.
        if (menu.menuEntriesParent == null || menu.m_settingsButton == null) return;
        _menuButton = GUIManager.Instance.CreateButton("Saga og eventyr", menu.menuEntriesParent, new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, 260f, 42f);
        _menuButton.name = "PRILETIA_SagaPhotoSettings";
        // Puts the new entry directly below the game's settings button, then the forced rebuild
        // repositions the menu entries at once.
        _menuButton.transform.SetSiblingIndex(menu.m_settingsButton.transform.GetSiblingIndex() + 1);
        _menuButton.AddComponent<LayoutElement>().preferredHeight = 42f;
        _menuButton.GetComponent<Button>().onClick.AddListener(() => Open(true));
        LayoutRebuilder.ForceRebuildLayoutImmediate(menu.menuEntriesParent);
    }

    private void Open(bool fromMenu)
    {
        if (_enabled == null || _key == null || GUIManager.CustomGUIFront == null) return;
        try
        {
            if (_panel == null) BuildPanel();
            _returnToMenu = fromMenu;
            // The pause menu is hidden while the panel is up; Close shows it again only if the
            // panel was opened from it.
            if (Menu.IsVisible() && Menu.instance != null) Menu.instance.Hide();
            // Blocks game input and sets _blocked so ReleaseInput can undo it; any pending key
            // capture is cancelled.
            _panel!.SetActive(true); GUIManager.BlockInput(true); _blocked = true; _listening = false;
            Refresh("Valgene gemmes automatisk. F7 eller Esc lukker menuen.");
        }
        catch (System.Exception ex) { _logger?.LogWarning("Could not open saga settings: " + ex); Close(); }
    }

    /// <summary>
    /// Controls are stacked by downward y offsets from the panel's top edge; the three toggle
    /// buttons keep their caption Text so Refresh can rewrite them, and the panel starts hidden.
    /// </summary>
    private void BuildPanel()
    {
        var gui = GUIManager.Instance;
        _panel = gui.CreateWoodpanel(GUIManager.CustomGUIFront.transform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, 540f, 540f, false);
        _panel.name = "PRILETIA_SagaPhotoPanel";
        Label("Saga og eventyr", -42f, 28, 42f, gui.ValheimOrange);
        Label("Del dine egne spilbilleder med ZALNERO-sagaen.", -87f, 18, 34f, Color.white);
        _enabledLabel = AddButton("", -139f, () => { _enabled!.Value = !_enabled.Value; Save(); }, 440f);
        _keyLabel = AddButton("", -197f, () => { _listening = true; Refresh("Tryk på den ønskede tast. Ctrl/Alt/Shift kan bruges. Esc annullerer."); }, 440f);
        Label("Billeder deles offentligt med dit spillernavn.\nSynlig spilchat og brugerflade kommer med.\nDer tages kun billeder, når du selv trykker på tasten.", -266f, 16, 72f, new(.88f, .85f, .77f));
        _adventureLabel = AddButton("", -337f, () => { _adventure!.Value = !_adventure.Value; Save(); }, 440f);
        Label("Biomer, gåafstand, fremstilling, dødsårsager og kampbidrag.\nIngen positioner, inventarlister eller chat deles.", -394f, 15, 48f, Color.white);
        _status = Label("", -444f, 15, 40f, gui.ValheimOrange);
        AddButton("Luk", -496f, Close, 150f);
        _panel.SetActive(false);
    }

    private Text Label(string text, float y, int size, float height, Color color) =>
        GUIManager.Instance.CreateText(text, _panel!.transform, new Vector2(.5f, 1f), new Vector2(.5f, 1f), new Vector2(0, y), GUIManager.Instance.AveriaSerifBold, size, color, true, Color.black, 480f, height, false).GetComponent<Text>();

    private Text AddButton(string title, float y, UnityEngine.Events.UnityAction action, float width = 440f)
    {
        GameObject button = GUIManager.Instance.CreateButton(title, _panel!.transform, new Vector2(.5f, 1f), new Vector2(.5f, 1f), new Vector2(0, y), width, 44f);
        button.GetComponent<Button>().onClick.AddListener(action);
        // Includes inactive children so the caption is found even on the hidden panel.
        return button.GetComponentInChildren<Text>(true);
    }

    private void Save()
    {
        // The config value has already changed in memory, so a failed disk write still leaves the
        // choice in effect for this session.
        try { _config!.Save(); Refresh("Gemt. Dine valg er opdateret."); }
        catch (System.Exception ex) { _logger?.LogWarning("Could not save saga settings: " + ex.Message); Refresh("Valget virker nu, men kunne ikke gemmes på disken."); }
    }

    private void Refresh(string status)
    {
        if (_enabledLabel != null) _enabledLabel.text = "Sagabilleder: " + (_enabled!.Value ? "TIL · klik for at slå fra" : "FRA · klik for at slå til");
        // While listening, the key button shows a prompt instead of the current shortcut.
        if (_keyLabel != null) _keyLabel.text = _listening ? "Tryk på en tast..." : "Screenshot-tast: " + _key!.Value + " · klik for at ændre";
        if (_adventureLabel != null) _adventureLabel.text = "Eventyr- og kampdata: " + (_adventure!.Value ? "TIL · klik for at slå fra" : "FRA · klik for at slå til");
        if (_status != null) _status.text = status;
    }

    private void Close()
    {
        _listening = false;
        // Half a second of screenshot suppression so the key used to close the panel doesn't fire
        // a capture.
        _suppressUntil = Time.realtimeSinceStartup + .5f;
        if (_panel != null) _panel.SetActive(false);
        ReleaseInput();
        if (_returnToMenu && Menu.instance != null) Menu.instance.Show();
        _returnToMenu = false;
    }
    private void ReleaseInput() { if (_blocked) { GUIManager.BlockInput(false); _blocked = false; } }
    /// <summary>
    /// Lifts the input block and removes the created UI objects together with the component.
    /// </summary>
    private void OnDestroy() { ReleaseInput(); if (_panel != null) Destroy(_panel); if (_menuButton != null) Destroy(_menuButton); }
}
