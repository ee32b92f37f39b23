// Stand-in for the game's cover check: how much of the sky above a point solid things hide. Nine rays go up from the
// point, one straight up and eight slanting out at 45 degrees; each that meets a solid collider within 20 m is cover,
// and the one straight up meeting something is a roof.
using UnityEngine;

internal static class Cover
{
    private const float Reach = 20f;

    private static int Solid => LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");

    /// <summary>Whether something solid is straight above the point.</summary>
    internal static bool Roofed(Vector3 point) => Physics.Raycast(point, Vector3.up, Reach, Solid);

    /// <summary>The share of the rays that meet cover; roof is whether the one straight up does.</summary>
    internal static float Over(Vector3 point, out bool roof)
    {
        int solid = Solid;
        roof = Physics.Raycast(point, Vector3.up, Reach, solid);
        int covered = roof ? 1 : 0;
        for (int i = 0; i < 8; i++)
        {
            float angle = i * 45f * Mathf.Deg2Rad;
            Vector3 slant = new Vector3(Mathf.Cos(angle), 1f, Mathf.Sin(angle));
            if (Physics.Raycast(point, slant, Reach, solid)) covered++;
        }
        return covered / 9f;
    }
}
