using UnityEngine;

namespace Groundwork;

/// <summary>
/// While a pickable is picked its visual is hidden, so there is nothing to hover. A proxy child
/// object stands in for it until it respawns, so a regrowing forage can still be aimed at.
/// </summary>
internal static class PickableRespawnHoverSystem
{
    internal const string ProxyName = "Groundwork_RespawnHover";

    internal static void RefreshHoverProxy(Pickable pickable)
    {
        if (!pickable) return;
        Transform existing = pickable.transform.Find(ProxyName);
        bool picked = pickable.GetPicked();
        if (existing) existing.gameObject.SetActive(picked);
        if (!picked || existing) return;
        var proxy = new GameObject(ProxyName) { layer = pickable.gameObject.layer };
        proxy.transform.SetParent(pickable.transform, false);
        proxy.AddComponent<PickedPickableRespawnHoverProxy>().Target = pickable;
    }
}

/// <summary>The hover stand-in of a picked pickable; it points at its pickable.</summary>
internal sealed class PickedPickableRespawnHoverProxy : MonoBehaviour
{
    internal Pickable Target;
}
