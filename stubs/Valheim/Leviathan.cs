// Stand-in for the game's Leviathan: a great beast lying in the sea, or in the Ashlands lava, with ore to mine on its
// back (its MineRock5); when it leaves it dives away and is gone.
using UnityEngine;

public partial class Leviathan : MonoBehaviour
{
    public void Leave()
    {
        ZNetView view = GetComponent<ZNetView>();
        if (view != null && view.IsValid() && view.IsOwner()) ZNetScene.instance.Destroy(gameObject);
    }
}
