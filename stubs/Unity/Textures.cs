// Stand-in for the Unity engine's textures: Texture2D holds pixels; RenderTexture, Graphics.Blit
// (bilinear scaling) and ReadPixels move them; PNG/JPG encoding and decoding go through StbImage.
// There is no renderer: a screen capture is a blank frame of the screen's size.
using System;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, DXT1 = 10, DXT5 = 12, BC7 = 25 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }

    public partial class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        internal Color[] pixels = Array.Empty<Color>();

        /// <summary>
        /// Edges always clamp, whatever wrapMode says, and Blit always filters bilinearly, whatever
        /// filterMode says; in Unity both settings take effect.
        /// </summary>
        internal Color Sample(float u, float v)
        {
            if (width == 0 || height == 0) return Color.clear;
            float x = Mathf.Clamp(u * width - 0.5f, 0, width - 1), y = Mathf.Clamp(v * height - 0.5f, 0, height - 1);
            int x0 = (int)x, y0 = (int)y, x1 = Math.Min(x0 + 1, width - 1), y1 = Math.Min(y0 + 1, height - 1);
            float fx = x - x0, fy = y - y0;
            Color a = Color.Lerp(pixels[y0 * width + x0], pixels[y0 * width + x1], fx);
            Color b = Color.Lerp(pixels[y1 * width + x0], pixels[y1 * width + x1], fx);
            return Color.Lerp(a, b, fy);
        }
    }

    public partial class Texture2D : Texture
    {
        public TextureFormat format { get; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height, format, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear)
        {
            this.width = width; this.height = height; this.format = format;
            pixels = new Color[width * height];
        }
        /// <summary>
        /// Builds a new 4×4 texture on every read, where Unity hands back one shared built-in
        /// texture.
        /// </summary>
        public static Texture2D whiteTexture { get { Texture2D t = new Texture2D(4, 4); t.SetPixels(Fill(16, Color.white)); return t; } }
        public static Texture2D blackTexture { get { Texture2D t = new Texture2D(4, 4); t.SetPixels(Fill(16, Color.black)); return t; } }
        private static Color[] Fill(int n, Color c) { Color[] a = new Color[n]; for (int i = 0; i < n; i++) a[i] = c; return a; }

        public void Reinitialize(int w, int h) { width = w; height = h; pixels = new Color[w * h]; }
        public bool Resize(int w, int h) { Reinitialize(w, h); return true; }
        /// <summary>
        /// Out-of-range coordinates always clamp here; Unity clamps or repeats them according to
        /// wrapMode.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
        public Color GetPixelBilinear(float u, float v) => Sample(u, v);
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = c; }
        public Color[] GetPixels() => (Color[])pixels.Clone();
        public Color32[] GetPixels32() { Color32[] a = new Color32[pixels.Length]; for (int i = 0; i < a.Length; i++) a[i] = pixels[i]; return a; }
        public void SetPixels(Color[] colors) { if (colors.Length != pixels.Length) throw new ArgumentException("Array size must be at least width*height"); Array.Copy(colors, pixels, colors.Length); }
        public void SetPixels32(Color32[] colors) { for (int i = 0; i < pixels.Length && i < colors.Length; i++) pixels[i] = colors[i]; }
        /// <summary>
        /// Empty, since readers take pixels straight from the array; in Unity Apply uploads the
        /// edited pixels so rendering can use them.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        /// <summary>Reads from RenderTexture.active into this texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture rt = RenderTexture.active;
            if (rt == null) throw new InvalidOperationException("ReadPixels needs an active RenderTexture");
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y;
                    if (sx < 0 || sy < 0 || sx >= rt.width || sy >= rt.height) continue;
                    SetPixel(destX + x, destY + y, rt.pixels[sy * rt.width + sx]);
                }
        }

        // Unity's rows run bottom-up; image files run top-down.
        internal byte[] ToBytes(int channels)
        {
            byte[] data = new byte[width * height * channels];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    Color32 c = pixels[(height - 1 - y) * width + x];
                    int i = (y * width + x) * channels;
                    data[i] = c.r; data[i + 1] = c.g; data[i + 2] = c.b;
                    if (channels == 4) data[i + 3] = c.a;
                }
            return data;
        }
        internal void FromBytes(byte[] data, int w, int h, int channels)
        {
            Reinitialize(w, h);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int i = (y * w + x) * channels;
                    pixels[(h - 1 - y) * w + x] = new Color32(data[i], data[i + 1], data[i + 2], channels == 4 ? data[i + 3] : (byte)255);
                }
        }
    }

    public partial class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; pixels = new Color[width * height]; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth) { }
        /// <summary>
        /// Always allocates a new texture, where Unity may reuse one from its pool of temporaries.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) => new RenderTexture(width, height, depthBuffer);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new RenderTexture(width, height, depthBuffer);
        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null) DestroyImmediate(temp); }
        public void Release() { }
        public bool Create() => true;
    }

    public static partial class Graphics
    {
        /// <summary>Copies the source into the destination, scaled bilinearly to its size.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] = source.Sample((x + 0.5f) / dest.width, (y + 0.5f) / dest.height);
        }
    }

    public static partial class ScreenCapture
    {
        /// <summary>There is no renderer: the captured frame is blank (black), at the screen's size.</summary>
        public static Texture2D CaptureScreenshotAsTexture()
        {
            Texture2D t = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
            for (int i = 0; i < t.pixels.Length; i++) t.pixels[i] = Color.black;
            return t;
        }
    }

    public static partial class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            using MemoryStream ms = new MemoryStream();
            new ImageWriter().WritePng(tex.ToBytes(4), tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
            return ms.ToArray();
        }
        public static byte[] EncodeToJPG(this Texture2D tex) => EncodeToJPG(tex, 75);
        public static byte[] EncodeToJPG(this Texture2D tex, int quality)
        {
            using MemoryStream ms = new MemoryStream();
            new ImageWriter().WriteJpg(tex.ToBytes(3), tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlue, ms, quality);
            return ms.ToArray();
        }
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            try
            {
                ImageResult img = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
                tex.FromBytes(img.Data, img.Width, img.Height, 4);
                return true;
            }
            catch (Exception) { return false; }
        }
    }

    public sealed partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect, pivot = pivot };
        /// <summary>
        /// pixelsPerUnit is dropped, while Unity uses it to size the sprite in world units.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot);
    }
}
