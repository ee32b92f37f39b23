// Stand-in for the game's Character water state: the water and tar levels at the character, its body, and the
// move and look directions its controls set (private in the game, read by name).
using UnityEngine;

public partial class Character
{
    public float m_waterLevel = -10f;
    private float m_tarLevel = -10000f;
    private Rigidbody m_body;
    private Vector3 m_moveDir;
    private Vector3 m_lookDir = Vector3.forward;
}
