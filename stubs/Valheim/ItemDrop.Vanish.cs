// Stand-in for the game's ItemDrop clearing itself away: its owner looks every 10 seconds, and a drop that has lain
// for an hour vanishes, unless it is a placed piece, lies inside a player base or a player is within 25 m (the
// stand-in's world has no tar to be stuck in). Also an item's maker, and whether any player is within a range.
using UnityEngine;

public partial class ItemDrop
{
    private void Start() => InvokeRepeating(nameof(SlowUpdate), 1f, 10f);

    private void SlowUpdate()
    {
        ZNetView view = GetComponent<ZNetView>();
        if (view != null && view.IsValid() && view.IsOwner()) TimedDestruction();
    }

    private void TimedDestruction()
    {
        ZNetView view = GetComponent<ZNetView>();
        if (IsPiece() || IsInsideBase() || Player.IsPlayerInRange(transform.position, 25f)) return;
        if (GetTimeSinceSpawned() > 3600.0) view.Destroy();
    }

    public bool IsInsideBase() => EffectArea.IsPointInsideArea(transform.position + Vector3.up, EffectArea.Type.PlayerBase) != null;
}

public partial class ItemDrop
{
    public partial class ItemData
    {
        public long m_crafterID;
        public string m_crafterName = "";
    }
}

public partial class Player
{
    public static bool IsPlayerInRange(Vector3 point, float range) => s_players.Exists(p => p != null && Vector3.Distance(p.transform.position, point) < range);
}
