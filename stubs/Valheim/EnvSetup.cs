// Stand-in for the game's EnvSetup: one weather the world can have, with its name and wind range.

public partial class EnvSetup
{
    public string m_name = "";
    public float m_windMin;
    public float m_windMax = 1f;
    public bool m_isWet;
}
