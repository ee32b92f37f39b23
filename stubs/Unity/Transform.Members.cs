// Stand-in for the Unity engine's Transform matrices: local-to-world and its inverse, from position, rotation and scale.
namespace UnityEngine
{
    public partial class Transform
    {
        public Matrix4x4 localToWorldMatrix => Matrix4x4.TRS(position, rotation, lossyScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
    }
}
