// Stand-in for the game's TextInput: TextInput, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class TextInput : MonoBehaviour { }

public partial class TextInput
{
    public static TextInput instance;
    private TextReceiver m_queuedSign;
    private string m_topic;
    private int m_charLimit;
    private bool m_visible;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;

    /// <summary>Opens the box for a receiver, showing its current text.</summary>
    public void RequestText(TextReceiver receiver, string topic, int charLimit)
    {
        m_queuedSign = receiver;
        m_topic = topic;
        m_charLimit = charLimit;
        m_visible = true;
    }

    /// <summary>The box's topic and the text it starts with, while it is open.</summary>
    public string Topic => m_visible ? m_topic : null;
    public string Current => m_visible ? m_queuedSign?.GetText() : null;

    /// <summary>Stand-in control: the player types this and presses enter; the receiver gets it, cut to the limit.</summary>
    public void Type(string text)
    {
        if (!m_visible) return;
        m_visible = false;
        if (m_charLimit > 0 && text != null && text.Length > m_charLimit) text = text.Substring(0, m_charLimit);
        TextReceiver receiver = m_queuedSign;
        m_queuedSign = null;
        receiver?.SetText(text);
    }
}
