// Stand-in for the game's Container filling itself: a chest placed by the world (not yet filled, and owned here)
// gets its default items once, remembered on its ZDO.
using UnityEngine;

public partial class Container
{
    private void Start()
    {
        ZNetView view = GetComponent<ZNetView>();
        if (view == null || !view.IsValid() || !view.IsOwner() || view.GetZDO().GetBool("addedDefaultItems")) return;
        AddDefaultItems();
        view.GetZDO().Set("addedDefaultItems", true);
    }
}
