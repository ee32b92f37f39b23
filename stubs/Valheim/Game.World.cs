// Stand-in for the game's Game as the world's holder: the player prefab, and the world level that
// items made in this world get.
using System;
using UnityEngine;

public partial class Game : MonoBehaviour
{
    public static int m_worldLevel;
    public GameObject m_playerPrefab;
}
