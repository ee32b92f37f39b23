// Stand-in for the game's IDestructible: a thing a blow can damage.
public partial interface IDestructible
{
    void Damage(HitData hit);
}
