// Stand-in for the game's ZNet world start: on its first frame a server loads its world: it reads back the world's
// save when there is one (ZNet.Save.cs), or starts without objects, then marks it loaded and names it (ZNet.World).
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
        LoadWorld();
        m_worldLoaded = true;
        World = new World { m_name = m_worldName };
    }

    public bool IsWorldLoaded() => m_worldLoaded;
}
