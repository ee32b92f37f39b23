// Stand-in for the game's EnvSetup fog: the fog colour and density a weather brings.
using UnityEngine;

public partial class EnvSetup
{
    public Color m_fogColor = new Color(0.6f, 0.65f, 0.7f, 1f);
    public float m_fogDensity = 0.01f;
}
