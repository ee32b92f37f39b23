// Stand-in for the game's Chat: the methods the mods hook with Harmony, with the parameter names the patches inject.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Chat
{
    /// <summary>Sends the typed line and empties the box.</summary>
    public void InputText()
    {
        string text = m_input != null ? m_input.text : "";
        if (string.IsNullOrEmpty(text)) return;
        if (text.StartsWith("/")) TryRunCommand(text.Substring(1));
        else AddString((Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "") + ": " + text);
        m_input.text = "";
    }
}
