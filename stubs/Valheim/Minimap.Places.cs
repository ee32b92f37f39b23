// Stand-in for the game's Minimap location and ping pins: each frame the map holds one pin for each location icon
// the zone system has (the traders, the start stone), and one ping pin for each ping the chat holds.
using System.Collections.Generic;
using UnityEngine;

public partial class Minimap
{
    private readonly Dictionary<Vector3, PinData> m_locationPins = new Dictionary<Vector3, PinData>();
    private readonly List<PinData> m_pingPins = new List<PinData>();
    private readonly Dictionary<Vector3, string> m_tempIcons = new Dictionary<Vector3, string>();

    private void UpdateLocationPins(float dt)
    {
        m_tempIcons.Clear();
        ZoneSystem.instance?.GetLocationIcons(m_tempIcons);
        foreach (Vector3 at in new List<Vector3>(m_locationPins.Keys))
            if (!m_tempIcons.ContainsKey(at))
            {
                RemovePin(m_locationPins[at]);
                m_locationPins.Remove(at);
            }
        foreach (KeyValuePair<Vector3, string> icon in m_tempIcons)
            if (!m_locationPins.ContainsKey(icon.Key)) m_locationPins[icon.Key] = AddPin(icon.Key, PinType.None, icon.Value, false, false);
    }

    private void UpdatePingPins()
    {
        foreach (PinData pin in m_pingPins) RemovePin(pin);
        m_pingPins.Clear();
        if (Chat.instance == null) return;
        foreach (Chat.WorldTextInstance ping in Chat.instance.GetPingWorldTexts()) m_pingPins.Add(AddPin(ping.m_position, PinType.Ping, ping.m_name, false, false));
    }
}

public partial class ZoneSystem
{
    /// <summary>A client's location icons, as its server sends them (the stand-in sends none: a run puts them there).</summary>
    public Dictionary<Vector3, string> m_locationIcons = new Dictionary<Vector3, string>();

    /// <summary>The icons of the locations that show one: always, or once put up; and those the server sent.</summary>
    public void GetLocationIcons(Dictionary<Vector3, string> icons)
    {
        foreach (LocationInstance instance in m_locationInstances.Values)
            if (instance.m_location != null && (instance.m_location.m_iconAlways || instance.m_location.m_iconPlaced && instance.m_placed))
                icons[instance.m_position] = instance.m_location.m_prefabName;
        foreach (KeyValuePair<Vector3, string> icon in m_locationIcons) icons[icon.Key] = icon.Value;
    }

    public partial class ZoneLocation
    {
        public bool m_iconAlways;
        public bool m_iconPlaced;
    }
}
