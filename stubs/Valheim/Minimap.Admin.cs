// Stand-in for the game's Minimap: where a point of the screen lies in the world on the large map,
// which the stand-in draws centred on the world's centre at a fixed scale (private in the game).
using UnityEngine;

public partial class Minimap
{
    /// <summary>Stand-in: metres of the world a pixel of the large map covers.</summary>
    public const float LargeMapMetresPerPixel = 8f;

    private Vector3 ScreenToWorldPoint(Vector3 mousePos)
    {
        float x = (mousePos.x - Screen.width / 2f) * LargeMapMetresPerPixel;
        float z = (mousePos.y - Screen.height / 2f) * LargeMapMetresPerPixel;
        return new Vector3(x, 0f, z);
    }
}
