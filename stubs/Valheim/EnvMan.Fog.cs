// Stand-in for the game's EnvMan weather in a frame: the current weather (the one m_debugEnv names, else the
// first) sets the scene's fog colour and density and its particles each frame.
using UnityEngine;

public partial class EnvMan
{
    private void Update() => UpdateEnvironment(Time.deltaTime);

    private void UpdateEnvironment(float dt)
    {
        EnvSetup env = m_environments.Find(e => e.m_name == m_debugEnv) ?? (m_environments.Count > 0 ? m_environments[0] : null);
        if (env != null) SetEnv(env, dt);
    }
}
