// Stand-in for the Unity engine's UnityEngine.Rendering.CullMode: which faces a material draws.
namespace UnityEngine.Rendering
{
    public enum CullMode { Off, Front, Back }
}
