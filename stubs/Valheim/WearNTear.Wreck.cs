// Stand-in for the game's WearNTear destruction: the piece is destroyed (by its owner), its m_onDestroyed handlers
// run first.
using UnityEngine;

public partial class WearNTear
{
    public void Destroy(HitData hitData = null, bool blockDrop = false)
    {
        ZNetView view = GetComponent<ZNetView>();
        if (view == null || !view.IsValid() || !view.IsOwner()) return;
        m_onDestroyed?.Invoke();
        ZNetScene.instance?.Destroy(gameObject);
    }
}
