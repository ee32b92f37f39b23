// Stand-in for the game's ZNet world start: on its first frame a server loads its world. The stand-in
// keeps no world saves, so a world starts without objects; loading it marks it loaded and names it (ZNet.World).
using System;
using UnityEngine;

public partial class ZNet : MonoBehaviour
{
    private bool m_worldLoaded;

    private void Start()
    {
        if (m_isServer) ServerLoadWorld();
    }

    public void ServerLoadWorld()
    {
        m_loadError = false;
        m_worldLoaded = true;
        World = new World { m_name = m_worldName };
    }

    public bool IsWorldLoaded() => m_worldLoaded;
}
