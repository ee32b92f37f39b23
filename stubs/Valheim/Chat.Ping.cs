// Stand-in for the game's Chat pings: a ping from the map goes to everybody as a chat message of the Ping kind; each
// receiver keeps it as a world text at the spot for a while (one per sender), which the map shows as a ping pin.
using System.Collections.Generic;
using UnityEngine;

public partial class Chat
{
    public float m_worldTextTTL = 5f;
    private readonly List<WorldTextInstance> m_worldTexts = new List<WorldTextInstance>();
    private ZRoutedRpc m_registeredOn;

    public partial class WorldTextInstance
    {
        public long m_talkerID;
        public Vector3 m_position;
        public float m_timer;
        public Talker.Type m_type;
        public string m_name;
        public string m_text;
    }

    private void Start() => RegisterRpcs();

    private void RegisterRpcs()
    {
        if (ZRoutedRpc.instance == null || m_registeredOn == ZRoutedRpc.instance) return;
        m_registeredOn = ZRoutedRpc.instance;
        ZRoutedRpc.instance.Register<Vector3, int, string, string>("ChatMessage", RPC_ChatMessage);
    }

    public void SendPing(Vector3 position)
    {
        Player player = Player.m_localPlayer;
        if (player == null || ZRoutedRpc.instance == null) return;
        RegisterRpcs();
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "ChatMessage", position, (int)Talker.Type.Ping, player.GetPlayerName(), "");
    }

    private void RPC_ChatMessage(long sender, Vector3 position, int type, string name, string text)
    {
        if ((Talker.Type)type != Talker.Type.Ping) { OnNewChatMessage(sender, position, (Talker.Type)type, name, text); return; }
        m_worldTexts.RemoveAll(t => t.m_talkerID == sender && t.m_type == Talker.Type.Ping);
        m_worldTexts.Add(new WorldTextInstance { m_talkerID = sender, m_position = position, m_type = Talker.Type.Ping, m_name = name, m_text = text });
    }

    private void LateUpdate()
    {
        RegisterRpcs();
        foreach (WorldTextInstance text in m_worldTexts) text.m_timer += Time.deltaTime;
        m_worldTexts.RemoveAll(t => t.m_timer > m_worldTextTTL);
    }

    public List<WorldTextInstance> GetPingWorldTexts() => m_worldTexts.FindAll(t => t.m_type == Talker.Type.Ping);
}
