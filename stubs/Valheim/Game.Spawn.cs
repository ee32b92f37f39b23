// Stand-in for the game's spawning of a client's local player: it spawns once the client has joined the server and
// the world around it has loaded (half a second of game time after the handshake), so what the server sends a
// joining player has arrived by then. A server-hosting game's player spawns as the game starts.
using UnityEngine;

public partial class Game
{
    private const float LoadSeconds = 0.5f;
    private bool m_spawnOnJoin;
    private float m_joinedAt = -1f;

    /// <summary>The local player spawns once this client has joined (GameStart, for a client).</summary>
    internal void SpawnOnJoin() => m_spawnOnJoin = true;

    private void Update()
    {
        if (!m_spawnOnJoin || Player.m_localPlayer == null || ZNet.instance == null || ZNet.instance.GetServerPeer() == null) return;
        if (m_joinedAt < 0f) m_joinedAt = Time.time;
        if (Time.time - m_joinedAt < LoadSeconds) return;
        m_spawnOnJoin = false;
        Player.m_localPlayer.OnSpawned();
    }
}
