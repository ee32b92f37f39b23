// Stand-in for the game's Chat: the chat box, a Terminal; its window shows the lines for m_hideDelay seconds after
// the last one, and stays while it has focus (typing). Update counts the hide timer.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Chat : Terminal { }

public partial class Chat
{
    public static Chat instance;
    public RectTransform m_chatWindow;
    public float m_hideDelay = 10f;
    public TMPro.TMP_Text m_output;
    private float m_hideTimer = 9999f;
    private bool m_focused;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public bool HasFocus() => m_focused;

    /// <summary>Stand-in: the player starts or stops typing in the chat box.</summary>
    public void SetFocus(bool focused)
    {
        m_focused = focused;
        m_hideTimer = 0f;
    }

    protected override void UpdateChat()
    {
        m_hideTimer = 0f;
        if (m_output != null) m_output.text = string.Join("\n", m_chatBuffer);
    }

    public void Update()
    {
        m_hideTimer += Time.deltaTime;
        if (m_chatWindow != null) m_chatWindow.gameObject.SetActive(m_focused || m_hideTimer < m_hideDelay);
    }
}
