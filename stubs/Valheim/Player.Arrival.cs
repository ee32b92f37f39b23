// Stand-in for the game's arrival of the local player as it spawns: a new character (its profile's m_firstSpawn;
// the stand-in's profiles stand for characters that have played before unless it is set) rides in on the Valkyrie
// from its spawn point, and on the session's first spawn the player shouts that they have arrived.
using UnityEngine;

public partial class PlayerProfile
{
    public bool m_firstSpawn;
}

public partial class Game
{
    /// <summary>No player has spawned yet in this session.</summary>
    public bool m_firstSpawn = true;
}

public partial class Player
{
    private void Arrive()
    {
        Game game = Game.instance;
        if (this != m_localPlayer || game == null) return;
        if (game.GetPlayerProfile().m_firstSpawn)
        {
            game.GetPlayerProfile().m_firstSpawn = false;
            GameObject valkyrie = new GameObject("Valkyrie");
            valkyrie.transform.position = transform.position;
            valkyrie.AddComponent<Valkyrie>();
        }
        if (!game.m_firstSpawn) return;
        game.m_firstSpawn = false;
        Chat.instance?.SendText(Talker.Type.Shout, Localization.instance.Localize("$text_player_arrived"));
    }
}
