// Stand-in for the game's Chat: Chat, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Chat : Terminal { }

public partial class Chat
{
    public static bool HasFocus() {  return default; }
    public static Chat instance;
    public RectTransform m_chatWindow;
    public float m_hideDelay;
    public object m_output;
    public static object Update;
}
