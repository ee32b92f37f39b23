// Stand-in for the game's Chat talk and shouts: a line said aloud or shouted goes to everybody as a chat message of
// its kind from the speaker's head; talk is heard within m_normalDistance of where it was said, a shout everywhere,
// and a shout is also kept as a world text at the spot for a while, which the map shows as a shout pin.
using UnityEngine;

public partial class Chat
{
    public float m_normalDistance = 15f;

    public void SendText(Talker.Type type, string text)
    {
        Player player = Player.m_localPlayer;
        if (player == null || ZRoutedRpc.instance == null) return;
        RegisterRpcs();
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "ChatMessage", player.GetHeadPoint(), (int)type, player.GetPlayerName(), text);
    }

    /// <summary>A line said or shouted: into the chat when heard, and a shout onto the map.</summary>
    private void OnNewChatMessage(long sender, Vector3 position, Talker.Type type, string name, string text)
    {
        Player me = Player.m_localPlayer;
        if (type != Talker.Type.Shout && (me == null || Vector3.Distance(me.transform.position, position) > m_normalDistance)) return;
        AddString(UserInfo.IdFor(name), name + ": " + text, type);
        if (type != Talker.Type.Shout) return;
        m_worldTexts.RemoveAll(t => t.m_talkerID == sender && t.m_type == Talker.Type.Shout);
        m_worldTexts.Add(new WorldTextInstance { m_talkerID = sender, m_position = position, m_type = Talker.Type.Shout, m_name = name, m_text = text });
    }

    public System.Collections.Generic.List<WorldTextInstance> GetShoutWorldTexts() => m_worldTexts.FindAll(t => t.m_type == Talker.Type.Shout);
}
