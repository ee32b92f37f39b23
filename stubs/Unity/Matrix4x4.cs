// Stand-in for the Unity engine's Matrix4x4: a transform by translation, rotation and scale, kept as those three
// parts (the stand-in composes only such transforms); GetColumn(3) is the translation.
namespace UnityEngine
{
    public partial struct Matrix4x4
    {
        private Vector3 m_position;
        private Quaternion m_rotation;
        private Vector3 m_scale;

        public static Matrix4x4 TRS(Vector3 position, Quaternion rotation, Vector3 scale) =>
            new Matrix4x4 { m_position = position, m_rotation = rotation, m_scale = scale };

        public Quaternion rotation => m_rotation;
        public Vector3 lossyScale => m_scale;

        public Vector4 GetColumn(int index) => index == 3 ? new Vector4(m_position.x, m_position.y, m_position.z, 1f) : (Vector4)(m_rotation * Vector3.Scale(m_scale, index == 0 ? Vector3.right : index == 1 ? Vector3.up : Vector3.forward));

        public Vector3 MultiplyPoint3x4(Vector3 p) => m_position + m_rotation * Vector3.Scale(m_scale, p);

        public Matrix4x4 inverse
        {
            get
            {
                Quaternion inv = Quaternion.Inverse(m_rotation);
                Vector3 s = new Vector3(m_scale.x == 0 ? 0 : 1f / m_scale.x, m_scale.y == 0 ? 0 : 1f / m_scale.y, m_scale.z == 0 ? 0 : 1f / m_scale.z);
                return TRS(Vector3.Scale(s, inv * -m_position), inv, s);
            }
        }

        /// <summary>
        /// Unity multiplies the full 4x4 matrices, but this stub multiplies the scales part by
        /// part, so a rotated child under a non-uniform scale loses its shear.
        /// </summary>
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) =>
            TRS(a.MultiplyPoint3x4(b.m_position), a.m_rotation * b.m_rotation, Vector3.Scale(a.m_scale, b.m_scale));
    }
}
