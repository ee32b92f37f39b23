using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class AnimusSkjoldr
    {
        /// <summary>
        /// The eye spots of a shield's mesh, from its vertices and texture coordinates. Declared here with the shape its
        /// caller uses; the legends' own work completes it. Until then no mesh has eyes.
        /// </summary>
        private static Vector4[] Split(Vector3[] vertices, Vector2[] uv, float magnitude)
        {
            return null;
        }
    }
}
