// Stand-in for the game's PrivateArea faction check: whether a point lies inside an enabled ward of a faction.
using UnityEngine;

public partial class PrivateArea
{
    public static bool InsideFactionArea(Vector3 point, Character.Faction faction) =>
        m_allAreas.Exists(area => area != null && area.m_ownerFaction == faction && area.IsEnabled() && area.IsInside(point, 0f));
}
