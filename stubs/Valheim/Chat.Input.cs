// Stand-in for the game's Chat input box: the line being typed, and sending it (a "/" line runs as a
// command, any other is said in chat under the player's name).
using UnityEngine;
using UnityEngine.UI;

public partial class Chat
{
    public InputField m_input;

    /// <summary>Stand-in: the player types a line into the chat box.</summary>
    public void Type(string text)
    {
        if (m_input == null) m_input = new GameObject("ChatInput", typeof(RectTransform)).AddComponent<InputField>();
        m_input.text = text;
    }
}
