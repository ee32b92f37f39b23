// Stand-in for the game's IDestructible: a thing a blow can damage; a character is one.
public partial interface IDestructible
{
    void Damage(HitData hit);
}

public partial class Character : IDestructible { }
