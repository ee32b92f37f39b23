// Stand-in for the game's EnvMan weather particles: a weather may draw particle systems (the snowstorm its flakes);
// the weather now sets the fog, and its particle systems are on while it lasts, each made once under EnvMan.
using UnityEngine;

public partial class EnvSetup
{
    public GameObject[] m_psystems;
}

public partial class EnvMan
{
    private EnvSetup m_currentEnv;
    private bool m_psystemsMade;
    private static GameObject s_snowFlakes;

    /// <summary>The snowstorm's flakes: one particle system drawing a thousand a second.</summary>
    private static GameObject SnowFlakes()
    {
        if (s_snowFlakes != null) return s_snowFlakes;
        s_snowFlakes = new GameObject("SnowFlakes");
        s_snowFlakes.SetActive(false);
        Object.DontDestroyOnLoad(s_snowFlakes);
        ParticleSystem flakes = s_snowFlakes.AddComponent<ParticleSystem>();
        flakes.emission.rateOverTimeMultiplier = 1000f;
        flakes.main.maxParticles = 5000f;
        return s_snowFlakes;
    }

    private void SetEnv(EnvSetup env, float dt)
    {
        RenderSettings.fogColor = env.m_fogColor;
        RenderSettings.fogDensity = env.m_fogDensity;
        if (!m_psystemsMade)
        {
            m_psystemsMade = true;
            foreach (EnvSetup each in m_environments)
                for (int i = 0; each.m_psystems != null && i < each.m_psystems.Length; i++)
                {
                    each.m_psystems[i] = Object.Instantiate(each.m_psystems[i], transform);
                    each.m_psystems[i].SetActive(false);
                }
        }
        if (m_currentEnv != env && m_currentEnv != null) SetParticleArrayEnabled(m_currentEnv.m_psystems, false);
        m_currentEnv = env;
        SetParticleArrayEnabled(env.m_psystems, true);
    }

    private void SetParticleArrayEnabled(GameObject[] psystems, bool enabled)
    {
        foreach (GameObject psystem in psystems ?? new GameObject[0]) psystem.SetActive(enabled);
    }
}
