// Stand-in for the game's spawning of a client's local player: it spawns once the client has joined the server and
// the world around it has come, that is once the server's first batch of objects has arrived; what the server sends
// a joining player before it (its settings) has arrived by then. A server-hosting game's player spawns as the game starts.
using UnityEngine;

public partial class Game
{
    private bool m_spawnOnJoin;

    /// <summary>The local player spawns once this client has joined (GameStart, for a client).</summary>
    internal void SpawnOnJoin() => m_spawnOnJoin = true;

    private void Update()
    {
        UpdateSaving(Time.deltaTime);
        if (!m_spawnOnJoin || Player.m_localPlayer == null || ZNet.instance == null || ZNet.instance.GetServerPeer() == null) return;
        if (ZDOMan.instance == null || !ZDOMan.instance.m_haveServerData) return;
        m_spawnOnJoin = false;
        Player.m_localPlayer.OnSpawned();
    }
}
