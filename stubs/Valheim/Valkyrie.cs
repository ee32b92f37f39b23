// Stand-in for the game's Valkyrie: she carries a new character in from m_startAltitude above its spawn point while
// the world's opening text shows, and sets it down at the spawn point once her ride (m_rideSeconds) is over.
using UnityEngine;

public partial class Valkyrie : MonoBehaviour
{
    public float m_startAltitude = 100f;
    public float m_rideSeconds = 10f;
    private Vector3 m_landing;
    private float m_timer;

    private void Awake()
    {
        m_landing = transform.position;
        transform.position = m_landing + Vector3.up * m_startAltitude;
        Carry();
        MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, "$intro_text");
    }

    private void Update()
    {
        m_timer += Time.deltaTime;
        transform.position = m_landing + Vector3.up * (m_startAltitude * Mathf.Clamp01(1f - m_timer / m_rideSeconds));
        Carry();
        if (m_timer >= m_rideSeconds) Destroy(gameObject);
    }

    private void Carry()
    {
        if (Player.m_localPlayer != null) Player.m_localPlayer.transform.position = transform.position;
    }
}
