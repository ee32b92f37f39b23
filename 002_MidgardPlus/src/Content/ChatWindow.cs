using System;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using UnityEngine;

namespace MidgardPlus.Content;

/// <summary>
/// Makes the chat box behave the way a chat box should: it steps out of the HUD editor's way, it stamps a time on
/// what is said, it lets shouting and whispering stand out from the talk, and it stops vanishing the second you stop
/// typing.
///
/// All of it is opt in. With the feature switched off, or while the layout editor has the box aside, the game draws
/// the chat exactly as it always has.
/// </summary>
[HarmonyPatch]
internal static class ChatWindow {
    /// <summary>The switch.</summary>
    internal static PlayerOption<bool> Enabled;

    /// <summary>How long a line must have been sitting still before the window starts to fade.</summary>
    internal static ConfigEntry<float> FadeSeconds;

    /// <summary>The editor's name for the chat window.</summary>
    internal const string AsideKey = "1 - Quality of Life/Better chat window";

    /// <summary>How long the fade takes once it has decided to start. A tail rather than a cut.</summary>
    private const float FadeTail = 2f;

    /// <summary>
    /// Found or added on the chat window by Fade and reused until the window object changes; reset
    /// to full alpha when the feature goes off.
    /// </summary>
    private static CanvasGroup _group;

    /// <summary>
    /// Off also while the layout editor holds the box aside, so every patch below falls back to the
    /// game's own drawing then.
    /// </summary>
    private static bool On => Enabled != null && Enabled.Value && !StepAside.IsAside(AsideKey);

    /// <summary>
    /// The part of the box the HUD editor is allowed to move, which is the child of the chat window holding the
    /// output. Null while the feature is off.
    /// </summary>
    internal static RectTransform LayoutRect {
        get {
            if (!On || Chat.instance == null) { return null; }
            return Frame(Chat.instance);
        }
    }

    /// <param name="chat">The chat.</param>
    /// <returns>The rectangle holding the output, or the chat window itself when it is not a root canvas.</returns>
    private static RectTransform Frame(Chat chat) {
        RectTransform box = chat.m_chatWindow;
        if (box == null) { return null; }
        Transform part = chat.m_output != null ? chat.m_output.transform : null;
        // Climbs from the output to the direct child of the chat window, so the editor moves the
        // whole output panel rather than the text alone.
        while (part != null && part.parent != box) { part = part.parent; }
        RectTransform frame = part as RectTransform;
        if (frame != null) { return frame; }
        Canvas canvas = box.GetComponent<Canvas>();
        // With no such child, the window itself is used, except when it is a root canvas, which
        // yields null.
        return canvas != null && canvas.isRootCanvas ? null : box;
    }

    /// <summary>
    /// A shout comes out gold and bold. A whisper comes out violet and italic. Both are then shown as normal talk.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(typeof(Terminal), nameof(Terminal.AddString),
        new[] { typeof(Splatform.PlatformUserID), typeof(string), typeof(Talker.Type), typeof(bool) })]
    private static void QuietShout(Terminal __instance, ref string text, ref Talker.Type type) {
        // Only the chat terminal is touched; the console shares AddString and stays plain.
        if (!On || __instance is not Chat || text == null) { return; }
        if (type == Talker.Type.Shout) {
            text = "<color=#FFD24A><b>" + text + "</b></color>";
            // Turned into normal talk after the colour is applied, so the game's own shout and
            // whisper styling is not applied on top.
            type = Talker.Type.Normal;
        } else if (type == Talker.Type.Whisper) {
            text = "<color=#B9A6FF><i>" + text + "</i></color>";
            type = Talker.Type.Normal;
        }
    }

    /// <summary>
    /// Stamps the line with the local clock, for example "14:05 hello", in grey ahead of the text.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(typeof(Terminal), nameof(Terminal.AddString), new[] { typeof(string) })]
    private static void Stamp(Terminal __instance, ref string text) {
        if (!On || __instance is not Chat || text == null) { return; }
        text = "<color=#8C8C8C>" + DateTime.Now.ToString("HH:mm") + "</color> " + text;
    }

    [HarmonyPostfix, HarmonyPatch(typeof(Chat), nameof(Chat.Update))]
    private static void Fade(Chat __instance) {
        // Runs on every chat update, so every step here must be cheap and repeatable.
        if (__instance == null || __instance.m_chatWindow == null) { return; }
        if (!On) {
            // Puts the window back to fully visible when the feature is switched off mid-fade,
            // since the game never touches this group.
            if (_group != null && _group.alpha < 1f) { _group.alpha = 1f; }
            return;
        }

        // The configured wait is held between 3 and 120 seconds; 10 is used when the setting is
        // absent.
        float wait = FadeSeconds != null ? Mathf.Clamp(FadeSeconds.Value, 3f, 120f) : 10f;
        // The game's own hide delay is set to the same wait, so the window is hidden only once the
        // fade has reached its end.
        __instance.m_hideDelay = wait;

        // The box has to be visible to be edited, so the layout editor keeps it open.
        if (HideTimer != null && HudLayoutEditor.IsOpen) {
            HideTimer(__instance) = 0f;
            __instance.m_chatWindow.gameObject.SetActive(true);
        }

        // Looked up again if the chat window object was replaced, so the fade never drives a stale
        // group.
        if (_group == null || _group.gameObject != __instance.m_chatWindow.gameObject) {
            _group = __instance.m_chatWindow.GetComponent<CanvasGroup>()
                ?? __instance.m_chatWindow.gameObject.AddComponent<CanvasGroup>();
        }

        float elapsed = HideTimer != null ? HideTimer(__instance) : 0f;
        bool focused = __instance.HasFocus();
        // With a wait of 10 and a tail of 2, alpha stays 1 until 8 seconds, is 0.5 at 9 and 0 at
        // 10.
        _group.alpha = focused ? 1f : Mathf.Clamp01((wait - elapsed) / FadeTail);
    }

    /// <summary>
    /// May be null if the field cannot be found; every use above checks for that and treats the
    /// timer as 0.
    /// </summary>
    private static readonly AccessTools.FieldRef<Chat, float> HideTimer = SafeAccess.FieldRef<Chat, float>("m_hideTimer");
}
