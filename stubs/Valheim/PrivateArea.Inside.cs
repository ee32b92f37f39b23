// Stand-in for the game's PrivateArea: whether a point lies inside any enabled ward.
using UnityEngine;

public partial class PrivateArea
{
    public static bool CheckInPrivateArea(Vector3 point, bool flash = false) => m_allAreas.Exists(area => area != null && area.IsEnabled() && area.IsInside(point, 0f));
}
