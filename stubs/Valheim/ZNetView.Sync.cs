// Stand-in for the game's ZNetView creation controls: a view made while init is disabled gets no ZDO
// (placement ghosts), a view made for a ZDO that arrived from another peer or from the world's save takes that ZDO,
// and the owner's Destroy destroys the object with its ZDO.
using System;
using UnityEngine;

public partial class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    internal static ZDO m_initZDO;

    public void Destroy() => ZNetScene.instance?.Destroy(gameObject);
}

public partial class ZNetScene : MonoBehaviour
{
    /// <summary>Leaves the world: every networked object of the scene is destroyed.</summary>
    public void Shutdown()
    {
        foreach (ZNetView view in new System.Collections.Generic.List<ZNetView>(m_instances.Values))
            if (view != null) UnityEngine.Object.DestroyImmediate(view.gameObject);
        m_instances.Clear();
    }

    internal System.Collections.Generic.IEnumerable<ZNetView> Instances() => new System.Collections.Generic.List<ZNetView>(m_instances.Values);

    /// <summary>Makes the object of a ZDO that arrived from another peer or from the world's save; false for an unknown prefab.</summary>
    internal bool CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null || prefab.GetComponent<ZNetView>() == null) return false;
        ZNetView.m_initZDO = zdo;
        try { UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation()); }
        finally { ZNetView.m_initZDO = null; }
        return true;
    }
}
