// Stand-in for the Unity engine's rendering surface the code calls: a Material made from a shader (or
// copied from another) holds its named floats and textures (the main texture is "_MainTex"); a
// MaterialPropertyBlock holds what is set on it; Shader finds the built-in shaders by name and, with
// no graphics device, supports none; Renderer's sorting order, LODGroup's enabled flag, Bounds.Expand,
// Sprite.Create with a mesh type, and Object.FindObjectsByType.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Material
    {
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        private readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader;
            foreach (var pair in source.floats) floats[pair.Key] = pair.Value;
            foreach (var pair in source.textures) textures[pair.Key] = pair.Value;
        }

        public Texture mainTexture { get => GetTexture("_MainTex"); set => textures["_MainTex"] = value; }
        public float GetFloat(string name) => floats.TryGetValue(name, out float value) ? value : 0f;
        public Texture GetTexture(string name) => textures.TryGetValue(name, out Texture value) ? value : null;
    }

    public partial class MaterialPropertyBlock
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetVector(string name, Vector4 value) => values[name] = value;
        public void SetTexture(string name, Texture value) => values[name] = value;
        public void SetColor(string name, Color value) => values[name] = value;
    }

    public partial class Shader
    {
        private static readonly HashSet<string> keywords = new HashSet<string>();
        private static readonly Dictionary<string, Shader> builtins = new Dictionary<string, Shader>(StringComparer.Ordinal);
        private static readonly string[] builtinNames = { "Standard", "Legacy Shaders/Diffuse", "Sprites/Default", "UI/Default", "Legacy Shaders/Particles/Alpha Blended", "Custom/Heightmap" };

        /// <summary>The engine's built-in shaders, found by name; any other name finds none.</summary>
        private static Shader Builtin(string name)
        {
            if (name == null || Array.IndexOf(builtinNames, name) < 0) return null;
            if (!builtins.TryGetValue(name, out Shader shader) || shader == null) builtins[name] = shader = new Shader { name = name };
            return shader;
        }
        /// <summary>No shader keyword is on in the stand-in, which renders nothing.</summary>
        public static bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        public static int globalMaximumLOD { get; set; } = int.MaxValue;
        public int maximumLOD { get; set; } = int.MaxValue;
        /// <summary>The stand-in has no graphics device to run a shader on.</summary>
        public bool isSupported => false;
    }

    public partial class Renderer
    {
        public int sortingOrder { get; set; }
    }

    public partial class LODGroup
    {
        public bool enabled { get; set; } = true;
    }

    public partial struct Bounds
    {
        public void Expand(Vector3 amount) => extents += amount * 0.5f;
    }

    public enum SpriteMeshType { FullRect, Tight }

    public sealed partial class Sprite
    {
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot);
    }

    public enum FindObjectsSortMode { None, InstanceID }

    public partial class Object
    {
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>();
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode) => FindObjectsOfType(type);
    }
}
