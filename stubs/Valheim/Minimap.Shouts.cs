// Stand-in for the game's Minimap shout pins: each frame the map holds one shout pin for each shout the chat holds,
// at the spot it was shouted from.
using System.Collections.Generic;

public partial class Minimap
{
    private readonly List<PinData> m_shoutPins = new List<PinData>();

    private void UpdateShoutPins()
    {
        foreach (PinData pin in m_shoutPins) RemovePin(pin);
        m_shoutPins.Clear();
        if (Chat.instance == null) return;
        foreach (Chat.WorldTextInstance shout in Chat.instance.GetShoutWorldTexts()) m_shoutPins.Add(AddPin(shout.m_position, PinType.Shout, shout.m_name, false, false));
    }
}
