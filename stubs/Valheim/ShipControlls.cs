// Stand-in for the game's ShipControlls (a ship's helm): using it takes the helm of its ship, when no other player
// holds it; using it again lets go.
using System.Linq;
using UnityEngine;

public partial class ShipControlls : MonoBehaviour, Interactable
{
    public Ship m_ship;

    private void Awake() { if (m_ship == null) m_ship = GetComponentInParent<Ship>(); }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !(character is Player player) || m_ship == null) return false;
        if (player.m_controlledShip == m_ship)
        {
            player.m_controlledShip = null;
            return true;
        }
        if (Player.s_players.Any(p => p != null && p != player && p.m_controlledShip == m_ship)) return false;
        player.m_controlledShip = m_ship;
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
