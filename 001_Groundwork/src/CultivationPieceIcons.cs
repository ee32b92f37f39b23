/*
 * Loads per-prefab cultivation icons from PNG files embedded in the assembly and caches them by
 * prefab name. Get creates the texture and sprite on first request and also caches a failed or
 * missing lookup as null, so each name is tried once. Shutdown destroys every cached sprite and
 * its texture, then empties the cache. When there is no graphics device, nothing is created or
 * cached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace Groundwork {
internal static class CultivationPieceIcons {
    private static readonly Dictionary<string, Sprite> Icons = new Dictionary<string, Sprite>(StringComparer.Ordinal);

    internal static Sprite Get(string prefabName) {
        if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) {
            return null;
        }

        // A cached null (no resource, or a failed load) is returned as is; the cast skips Unity's
        // overloaded comparison. A sprite that Unity has already destroyed compares false, so it
        // is loaded again.
        if (Icons.TryGetValue(prefabName, out Sprite cached) && ((object)cached == null || cached)) {
            return cached;
        }

        Sprite sprite = null;
        Texture2D texture = null;
        try {
            using (Stream stream = typeof(CultivationPieceIcons).Assembly.GetManifestResourceStream("Groundwork.CultivationIcons." + prefabName + ".png")) {
                if (stream != null) {
                    using (BinaryReader reader = new BinaryReader(stream)) {
                        // The checked cast throws for a stream longer than int.MaxValue bytes, and
                        // the catch below handles it like a bad image.
                        byte[] data = reader.ReadBytes(checked((int)stream.Length));
                        // The 2x2 size is only a starting size, because LoadImage resizes the
                        // texture to the PNG; passing true to LoadImage also makes it
                        // non-readable.
                        texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = prefabName };
                        texture.filterMode = FilterMode.Bilinear;
                        texture.wrapMode = TextureWrapMode.Clamp;
                        if (!texture.LoadImage(data, true)) {
                            throw new InvalidDataException("Invalid embedded PNG");
                        }
                        sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height),
                            new Vector2(.5f, .5f), 100f, 0u, SpriteMeshType.FullRect);
                        sprite.name = prefabName;
                    }
                }
            }
        }
        catch (Exception ex) {
            if (sprite != null) {
                UnityEngine.Object.Destroy(sprite);
            }
            sprite = null;
            GroundworkPlugin.ModLogger.LogWarning("Could not load cultivation icon for '" + prefabName + "': " + ex.Message);
        }
        finally {
            // The texture is destroyed only when no sprite took ownership of it, so a failure
            // leaks nothing.
            if (sprite == null && texture != null) {
                UnityEngine.Object.Destroy(texture);
            }
        }

        // Null is stored as well, which caches a failure.
        return Icons[prefabName] = sprite;
    }

    internal static void Shutdown() {
        foreach (Sprite sprite in Icons.Values) {
            if (sprite != null) {
                UnityEngine.Object.Destroy(sprite.texture);
                UnityEngine.Object.Destroy(sprite);
            }
        }
        Icons.Clear();
    }
}
}
