// Stand-in for the game's WearNTear taking a blow: the piece's owner takes the hit's whole damage off its health
// (the stand-in's blows land where they are dealt).
public partial class WearNTear : IDestructible
{
    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) RPC_Damage(ZNet.GetUID(), hit);
    }

    private void RPC_Damage(long sender, HitData hit)
    {
        if (GetHealth() <= 0f) return;
        ApplyDamage(hit.GetTotalDamage());
    }
}
