// Stand-in for the game's EnvMan: the weathers the world can have (private in the game, read by name),
// a few of the game's own with their wind ranges.
using System.Collections.Generic;

public partial class EnvMan
{
    private List<EnvSetup> m_environments = new List<EnvSetup>
    {
        new EnvSetup { m_name = "Clear", m_windMin = 0.1f, m_windMax = 0.6f },
        new EnvSetup { m_name = "Misty", m_windMin = 0.1f, m_windMax = 0.3f },
        new EnvSetup { m_name = "Rain", m_windMin = 0.5f, m_windMax = 1f, m_isWet = true },
        new EnvSetup { m_name = "ThunderStorm", m_windMin = 0.8f, m_windMax = 1f, m_isWet = true },
        new EnvSetup { m_name = "SnowStorm", m_windMin = 0.8f, m_windMax = 1f, m_psystems = new[] { SnowFlakes() } },
    };
}
