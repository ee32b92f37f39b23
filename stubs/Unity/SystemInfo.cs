// Stand-in for the Unity engine's SystemInfo and UnityEngine.Rendering.GraphicsDeviceType. There is no
// graphics device: the host (or a test) sets graphicsDeviceType, Null for a dedicated server without
// graphics (the setters are stand-in controls, not Unity API).
namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLES3 = 11, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }
}

namespace UnityEngine
{
    public static partial class SystemInfo
    {
        /// <summary>Settable stand-in control; a client with graphics by default.</summary>
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } = Rendering.GraphicsDeviceType.Vulkan;
        /// <summary>Settable stand-in control; the stand-in renders nothing, so no tessellation by default.</summary>
        public static bool supportsTessellationShaders { get; set; }
    }
}
