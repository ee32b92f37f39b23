// Stand-in for the game's Sign: a sign's text, kept in its ZDO (its default text until someone writes on it).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Sign : MonoBehaviour { }

public partial class Sign : TextReceiver
{
    public string m_defaultText = "";
    private static readonly int s_text = "text".GetStableHashCode();

    public string GetText()
    {
        ZNetView view = GetComponent<ZNetView>();
        return view != null && view.IsValid() ? view.GetZDO().GetString(s_text, m_defaultText) : m_defaultText;
    }

    public void SetText(string text)
    {
        ZNetView view = GetComponent<ZNetView>();
        if (view == null || !view.IsValid()) return;
        if (!view.IsOwner()) view.ClaimOwnership();
        view.GetZDO().Set(s_text, text ?? "");
    }
}
