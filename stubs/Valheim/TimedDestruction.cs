// Stand-in for the game's TimedDestruction: TimedDestruction, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class TimedDestruction : MonoBehaviour { }

public partial class TimedDestruction
{
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>Destroys the object: through the network scene when it has a valid view, else directly.</summary>
    public void DestroyNow()
    {
        if (m_nview != null && m_nview.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}
