// Stand-in for the game's ZoneSystem: the world in zones of 64 m; a zone's ground (the zone prefab
// with its heightmap) is made around every player in the scene and, on the server, around every
// peer's character; global keys.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_zoneSize = 64f;
    public GameObject m_zonePrefab;
    public int m_activeArea = 1;
    private readonly Dictionary<Vector2s, GameObject> m_zones = new Dictionary<Vector2s, GameObject>();
    private readonly HashSet<string> m_globalKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public static Vector2s GetZone(Vector3 point)
    {
        float size = instance != null ? instance.m_zoneSize : 64f;
        return new Vector2s((short)Mathf.FloorToInt((point.x + size / 2f) / size), (short)Mathf.FloorToInt((point.z + size / 2f) / size));
    }

    public static Vector3 GetZonePos(Vector2s zone)
    {
        float size = instance != null ? instance.m_zoneSize : 64f;
        return new Vector3(zone.x * size, 0f, zone.y * size);
    }

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);
    public void SetGlobalKey(string name) => m_globalKeys.Add(name);
    public void RemoveGlobalKey(string name) => m_globalKeys.Remove(name);

    private void Update()
    {
        if (m_zonePrefab == null) return;
        GenerateLocationsIfNeeded();
        foreach (Player player in Player.s_players)
            if (player != null) CreateZonesAround(player.transform.position);
        // The server keeps the ground around every peer's character too.
        if (ZNet.instance != null && ZNet.instance.IsServer() && ZDOMan.instance != null)
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                ZDO character = ZDOMan.instance.GetZDO(peer.m_characterID);
                if (character != null) CreateZonesAround(character.GetPosition());
            }
    }

    private void CreateZonesAround(Vector3 point)
    {
        Vector2s center = GetZone(point);
        for (int y = center.y - m_activeArea; y <= center.y + m_activeArea; y++)
            for (int x = center.x - m_activeArea; x <= center.x + m_activeArea; x++)
                CreateZone(new Vector2s((short)x, (short)y));
    }

    /// <summary>Makes the zone's ground if it is not there yet, and the first time its content (its locations).</summary>
    public void CreateZone(Vector2s zone)
    {
        if (m_zones.TryGetValue(zone, out GameObject existing) && existing != null) return;
        GameObject ground = UnityEngine.Object.Instantiate(m_zonePrefab, GetZonePos(zone), Quaternion.identity);
        ground.name = "Zone " + zone;
        ground.transform.SetParent(transform, true);
        m_zones[zone] = ground;
        if (m_generatedZones.Add(zone)) PlaceLocations(zone);
    }
}
