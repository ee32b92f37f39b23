// Stand-in for the game's Interactable: the pickables and beehives the use key reaches, and the player's own interaction.
using UnityEngine;

public partial class Pickable : Interactable
{
    /// <summary>Picked by this peer's own use (the game keeps it apart from a pick another peer made).</summary>
    private bool m_pickedLocal;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public partial class Beehive : Interactable
{
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public partial class Player
{
    /// <summary>The use key on what the player looks at; alt is the alternate use (AltPlace held).</summary>
    public void Interact(GameObject go, bool hold, bool alt)
    {
        if (go == null) return;
        Interactable interactable = go.GetComponentInParent<Interactable>();
        if (interactable != null) interactable.Interact(this, hold, alt);
    }
}
