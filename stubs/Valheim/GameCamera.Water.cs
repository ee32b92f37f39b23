// Stand-in for the game's camera at the water: the camera is held a little above the water surface where it is,
// so it never looks out from under the water.
using UnityEngine;

public partial class GameCamera
{
    public float m_minWaterDistance = 0.3f;

    /// <summary>Lifts the camera to m_minWaterDistance above the water surface at it.</summary>
    private void KeepAboveWater()
    {
        Vector3 at = transform.position;
        float surface = Floating.GetLiquidLevel(at) + m_minWaterDistance;
        if (at.y < surface) transform.position = new Vector3(at.x, surface, at.z);
    }
}
