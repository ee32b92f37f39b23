// Stand-in for the game's ZInput: named buttons bound to the engine's keys (a mouse button is a key
// here), their bound key names, and whether a gamepad is in use (never, in the stand-in).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZInput
{
    private static ZInput s_instance;
    public static ZInput instance => s_instance ??= new ZInput();
    public static event Action OnInputLayoutChanged;

    private static readonly Dictionary<string, KeyCode> s_buttons = new Dictionary<string, KeyCode>(StringComparer.Ordinal)
    {
        ["Attack"] = KeyCode.Mouse0,
        ["Block"] = KeyCode.Mouse1,
        ["Remove"] = KeyCode.Mouse2,
        ["BuildMenu"] = KeyCode.Mouse1,
        ["Use"] = KeyCode.E,
        ["AltPlace"] = KeyCode.LeftShift,
        ["Crouch"] = KeyCode.LeftControl,
        ["Forward"] = KeyCode.W,
        ["Backward"] = KeyCode.S,
        ["Left"] = KeyCode.A,
        ["Right"] = KeyCode.D,
        ["Jump"] = KeyCode.Space,
        ["Run"] = KeyCode.LeftShift,
    };

    public static bool GetButtonDown(string name) => s_buttons.TryGetValue(name, out KeyCode key) && Input.GetKeyDown(key);
    public static bool GetButton(string name) => s_buttons.TryGetValue(name, out KeyCode key) && Input.GetKey(key);
    public static bool IsGamepadActive() => false;

    /// <summary>The bound key as the game's hints name it, e.g. "$button_mouse2" for the third mouse button.</summary>
    public string GetBoundKeyString(string name, bool emptyNoneKey = false)
    {
        if (!s_buttons.TryGetValue(name, out KeyCode key)) return emptyNoneKey ? "" : "None";
        return key switch
        {
            KeyCode.Mouse0 => "$button_mouse0",
            KeyCode.Mouse1 => "$button_mouse1",
            KeyCode.Mouse2 => "$button_mouse2",
            _ => key.ToString(),
        };
    }

    /// <summary>Stand-in control: rebinds a button, as the game's key settings do.</summary>
    public static void Bind(string name, KeyCode key) { s_buttons[name] = key; OnInputLayoutChanged?.Invoke(); }
}
