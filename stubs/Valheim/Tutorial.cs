// Stand-in for the game's Tutorial: Tutorial, with the members the mods call. It holds the raven's texts by
// name and shows one when asked (the stand-in has no raven: a shown text is kept in m_shown, newest last).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Tutorial : MonoBehaviour { }

public partial class Tutorial
{
    public static Tutorial instance;

    [Serializable]
    public class TutorialText
    {
        public string m_name = "";
        public string m_topic = "";
        public string m_label = "";
        public string m_text = "";
    }

    public List<TutorialText> m_texts = new List<TutorialText>();
    public readonly List<TutorialText> m_shown = new List<TutorialText>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>Shows the text of that name; false when there is none, or while the game's settings turn tutorials off
    /// (PlayerPrefs "TutorialsEnabled" 0).</summary>
    public bool ShowText(string name, bool force)
    {
        TutorialText text = m_texts.Find(t => t.m_name == name);
        if (text == null || PlayerPrefs.GetInt("TutorialsEnabled", 1) == 0) return false;
        m_shown.Add(text);
        return true;
    }
}
