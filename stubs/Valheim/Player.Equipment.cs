// Stand-in for the game's Player equipment look: the VisEquipment on the player's body.
public partial class Player
{
    public VisEquipment GetVisEquipment() => GetComponent<VisEquipment>() ?? gameObject.AddComponent<VisEquipment>();
}
