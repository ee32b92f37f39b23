// Stand-in for the Unity engine's SkinnedMeshRenderer: the bones its mesh is bound to, and its root bone.
namespace UnityEngine
{
    public partial class SkinnedMeshRenderer
    {
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
    }
}
