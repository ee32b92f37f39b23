// Stand-in for the game's DungeonGenerator: a dungeon's rooms, laid out from its entrance when its ground is first
// made (Generate): each of at most m_maxRooms tries puts a room beside a room already there (a try on a taken spot
// fails), and it stops once it has m_minRooms. The rooms are kept in its ZDO, so a dungeon made before loads as it was.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class DungeonGenerator : MonoBehaviour
{
    public Room.Theme m_themes = Room.Theme.ForestCrypt;
    public int m_maxRooms = 40;
    public int m_minRooms = 20;
    private readonly List<Vector2i> m_placedRooms = new List<Vector2i>();
    private static readonly Vector2i[] Sides = { new Vector2i(1, 0), new Vector2i(-1, 0), new Vector2i(0, 1), new Vector2i(0, -1) };

    private void Awake()
    {
        ZDO zdo = GetComponent<ZNetView>()?.GetZDO();
        for (int i = 0, n = zdo != null ? zdo.GetInt("rooms") : 0; i < n; i++)
        {
            Vector3 cell = zdo.GetVec3("room" + i, Vector3.zero);
            m_placedRooms.Add(new Vector2i((int)cell.x, (int)cell.z));
        }
    }

    /// <summary>The rooms the dungeon has.</summary>
    public int GetRoomCount() => m_placedRooms.Count;

    public void Generate(ZoneSystem.SpawnMode mode)
    {
        m_placedRooms.Clear();
        Vector3 at = transform.position;
        System.Random random = new System.Random((int)at.x * 73856093 ^ (int)at.z * 19349663);
        m_placedRooms.Add(new Vector2i(0, 0));
        for (int tries = 0; tries < m_maxRooms && m_placedRooms.Count < m_minRooms; tries++)
        {
            Vector2i from = m_placedRooms[random.Next(m_placedRooms.Count)], side = Sides[random.Next(Sides.Length)];
            Vector2i room = new Vector2i(from.x + side.x, from.y + side.y);
            if (!m_placedRooms.Contains(room)) m_placedRooms.Add(room);
        }
        ZDO zdo = GetComponent<ZNetView>()?.GetZDO();
        if (zdo == null) return;
        zdo.Set("rooms", m_placedRooms.Count);
        for (int i = 0; i < m_placedRooms.Count; i++) zdo.Set("room" + i, new Vector3(m_placedRooms[i].x, 0f, m_placedRooms[i].y));
    }
}

public partial class Room : MonoBehaviour
{
    [Flags] public enum Theme { None = 0, SunkenCrypt = 2, Cave = 4, ForestCrypt = 8, DvergerTown = 128, AshlandRuins = 4096, FortressRuins = 8192 }
}

public partial class ZoneSystem
{
    public enum SpawnMode { Full, Client, Ghost }
}
