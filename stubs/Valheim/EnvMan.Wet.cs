// Stand-in for the game's EnvMan rain: whether the weather now (the one m_debugEnv names, else the first)
// is a wet one.
public partial class EnvMan
{
    public bool IsWet()
    {
        EnvSetup env = m_environments.Find(e => e.m_name == m_debugEnv) ?? (m_environments.Count > 0 ? m_environments[0] : null);
        return env != null && env.m_isWet;
    }
}
