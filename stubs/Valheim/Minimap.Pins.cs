// Stand-in for the game's Minimap pins and fog: the pins on the map (added, found, removed) and the land the local
// player has explored, which is what the player has come within the explore radius of.
using System;
using System.Collections.Generic;
using Splatform;
using UnityEngine;

public partial class Minimap
{
    private readonly List<PinData> m_pins = new List<PinData>();
    private readonly HashSet<Vector2Int> m_explored = new HashSet<Vector2Int>();
    public float m_exploreRadius = 100f;
    private const float ExploreCell = 32f;

    public List<PinData> GetAllPins() => m_pins;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, PlatformUserID author = default)
    {
        PinData pin = new PinData { m_name = name, m_type = type, m_pos = pos, m_save = save, m_checked = isChecked, m_ownerID = ownerID };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);

    private void Explore(Vector3 p, float radius)
    {
        int reach = Mathf.CeilToInt(radius / ExploreCell);
        Vector2Int centre = Cell(p);
        for (int x = -reach; x <= reach; x++)
            for (int z = -reach; z <= reach; z++)
                if (new Vector2(x, z).magnitude * ExploreCell <= radius) m_explored.Add(new Vector2Int(centre.x + x, centre.y + z));
    }

    private bool m_exploredAll;

    /// <summary>The whole map explored at once.</summary>
    public void ExploreAll() => m_exploredAll = true;

    /// <summary>Explored by this player, or by others as a shared map showed it.</summary>
    public bool IsExplored(Vector3 worldPos) => m_exploredAll || m_explored.Contains(Cell(worldPos)) || m_exploredOthers.Contains(Cell(worldPos));

    private static Vector2Int Cell(Vector3 p) => new Vector2Int(Mathf.FloorToInt(p.x / ExploreCell), Mathf.FloorToInt(p.z / ExploreCell));
}
