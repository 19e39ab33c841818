// Stand-in for the engine's textures as pixel buffers: Texture2D, RenderTexture, Graphics.Blit, image coding, sprites.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Keeps every texture as a CPU array of Color: Texture2D reads and writes pass through its
    /// format's rounding, image loading and encoding go through StbImageSharp and
    /// StbImageWriteSharp with the rows flipped, RenderTexture pools temporary buffers, and
    /// Graphics.Blit resamples one texture into another.
    /// </summary>
    public class UnityException : Exception { public UnityException(string message) : base(message) { } }

    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGBAHalf = 17, RGBAFloat = 20 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, ARGBFloat = 11, DefaultHDR = 9 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }

    // Pixels are kept bottom row first, as the engine's GetPixels gives them.
    public class Texture : Object
    {
        internal Color[] m_pixels = new Color[0];
        internal int m_width, m_height;
        public int width => m_width;
        public int height => m_height;
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public virtual bool isReadable => true;
        internal void Resize(int w, int h) { m_width = Math.Max(0, w); m_height = Math.Max(0, h); m_pixels = new Color[m_width * m_height]; }
        // What the GPU sees when sampling at (u, v), nearest texel.
        internal Color Sample(float u, float v)
        {
            if (m_width == 0 || m_height == 0) return Color.clear;
            int x = Mathf.Clamp((int)(u * m_width), 0, m_width - 1), y = Mathf.Clamp((int)(v * m_height), 0, m_height - 1);
            return m_pixels[y * m_width + x];
        }
    }

    public class Texture2D : Texture
    {
        bool m_readable = true;
        public TextureFormat format { get; private set; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            // The mipChain and linear arguments are ignored and a single level of pixels is kept,
            // while Unity gives a texture created with mipChain true a full mip chain.
            format = textureFormat; Resize(width, height);
            for (int i = 0; i < m_pixels.Length; i++) m_pixels[i] = Store(new Color(1f, 1f, 1f, 1f));
        }
        public override bool isReadable => m_readable;

        // The stored format decides what survives: 8-bit formats round and clamp, formats without alpha read as opaque.
        internal Color Store(Color c)
        {
            if (format == TextureFormat.RGBAHalf || format == TextureFormat.RGBAFloat) return c;
            if (format == TextureFormat.RGB24) c.a = 1f;
            return (Color32)c;
        }
        void CheckReadable() { if (!m_readable) throw new UnityException("Texture '" + name + "' is not readable, the memory for its pixels is not accessible on the CPU."); }
        int Wrap(int v, int n) => wrapMode == TextureWrapMode.Repeat ? ((v % n) + n) % n : Mathf.Clamp(v, 0, n - 1);

        public Color GetPixel(int x, int y) { CheckReadable(); return m_width == 0 ? Color.clear : m_pixels[Wrap(y, m_height) * m_width + Wrap(x, m_width)]; }
        public void SetPixel(int x, int y, Color color) { CheckReadable(); if (x >= 0 && y >= 0 && x < m_width && y < m_height) m_pixels[y * m_width + x] = Store(color); }
        public Color[] GetPixels() { CheckReadable(); return (Color[])m_pixels.Clone(); }
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            CheckReadable();
            if (x < 0 || y < 0 || blockWidth < 0 || blockHeight < 0 || x + blockWidth > m_width || y + blockHeight > m_height)
                throw new ArgumentException("Texture rectangle is out of bounds (" + x + "," + y + "," + blockWidth + "," + blockHeight + ") for " + m_width + "x" + m_height);
            var res = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++) Array.Copy(m_pixels, (y + j) * m_width + x, res, j * blockWidth, blockWidth);
            return res;
        }
        public Color32[] GetPixels32() => GetPixels().Select(c => (Color32)c).ToArray();
        public void SetPixels(Color[] colors) => SetPixels(0, 0, m_width, m_height, colors);
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length < blockWidth * blockHeight) throw new ArgumentException("Array size must be at least width*height");
            if (x < 0 || y < 0 || x + blockWidth > m_width || y + blockHeight > m_height) throw new ArgumentException("Texture rectangle is out of bounds");
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) m_pixels[(y + j) * m_width + x + i] = Store(colors[j * blockWidth + i]);
        }
        // The pixels are already where the GPU samples them; Apply only seals the CPU copy when asked.
        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { CheckReadable(); if (makeNoLongerReadable) m_readable = false; }

        // Copies from the active render texture (bottom-left origin) into this texture at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            CheckReadable();
            RenderTexture rt = RenderTexture.active;
            // With no active render texture this stub logs an error and copies nothing, unlike
            // Unity, which reads from the screen when RenderTexture.active is null.
            if (rt == null) { Debug.LogError("ReadPixels was called with no active render target."); return; }
            int sx = Mathf.RoundToInt(source.x), sy = Mathf.RoundToInt(source.y), w = Mathf.RoundToInt(source.width), h = Mathf.RoundToInt(source.height);
            if (sx < 0 || sy < 0 || sx + w > rt.width || sy + h > rt.height) { Debug.LogError("Trying to read pixel out of bounds"); return; }
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                {
                    int dx = destX + i, dy = destY + j;
                    if (dx < m_width && dy < m_height) m_pixels[dy * m_width + dx] = Store(rt.m_pixels[(sy + j) * rt.width + sx + i]);
                }
        }

        internal bool Load(byte[] data, bool markNonReadable)
        {
            if (data == null || data.Length == 0) return false;
            StbImageSharp.ImageResult img;
            try { img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            bool png = data.Length > 3 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G';
            format = png ? TextureFormat.RGBA32 : TextureFormat.RGB24;
            Resize(img.Width, img.Height);
            for (int y = 0; y < img.Height; y++)
                for (int x = 0; x < img.Width; x++)
                {
                    int p = ((img.Height - 1 - y) * img.Width + x) * 4;
                    m_pixels[y * m_width + x] = Store(new Color32(img.Data[p], img.Data[p + 1], img.Data[p + 2], img.Data[p + 3]));
                }
            if (markNonReadable) m_readable = false;
            return true;
        }
        internal byte[] Raw(int comps)
        {
            var raw = new byte[m_width * m_height * comps];
            for (int y = 0; y < m_height; y++)
                for (int x = 0; x < m_width; x++)
                {
                    Color32 c = m_pixels[(m_height - 1 - y) * m_width + x];
                    int p = (y * m_width + x) * comps;
                    raw[p] = c.r; raw[p + 1] = c.g; raw[p + 2] = c.b; if (comps == 4) raw[p + 3] = c.a;
                }
            return raw;
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => tex.Load(data, false);
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable) => tex.Load(data, markNonReadable);
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            if (!tex.isReadable) throw new UnityException("Texture '" + tex.name + "' is not readable.");
            using var ms = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WritePng(tex.Raw(4), tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
            return ms.ToArray();
        }
        public static byte[] EncodeToJPG(this Texture2D tex) => EncodeToJPG(tex, 75);
        public static byte[] EncodeToJPG(this Texture2D tex, int quality)
        {
            if (!tex.isReadable) throw new UnityException("Texture '" + tex.name + "' is not readable.");
            using var ms = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WriteJpg(tex.Raw(3), tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlue, ms, Mathf.Clamp(quality, 1, 100));
            return ms.ToArray();
        }
    }

    public class RenderTexture : Texture
    {
        static readonly List<RenderTexture> s_pool = new List<RenderTexture>();
        static RenderTexture s_active;
        bool m_created, m_inPool;
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            m_width = width; m_height = height; this.depth = depth; this.format = format;
        }
        public static RenderTexture active { get => s_active; set { s_active = value; value?.Create(); } }
        public bool Create() { if (!m_created) { m_pixels = new Color[m_width * m_height]; m_created = true; } return true; }
        public void Release() { m_created = false; m_pixels = new Color[0]; }
        internal void Fill(Color c) { Create(); for (int i = 0; i < m_pixels.Length; i++) m_pixels[i] = c; }

        public static RenderTexture GetTemporary(int width, int height) => GetTemporary(width, height, 0, RenderTextureFormat.Default, RenderTextureReadWrite.Default);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            RenderTexture rt = s_pool.FirstOrDefault(r => r && r.m_inPool && r.m_width == width && r.m_height == height && r.format == format && r.depth == depthBuffer);
            if (rt == null) { rt = new RenderTexture(width, height, depthBuffer, format, readWrite) { name = "TempBuffer " + (s_pool.Count + 1) }; s_pool.Add(rt); }
            rt.m_inPool = false;
            rt.Create();
            return rt;
        }
        public static void ReleaseTemporary(RenderTexture temp) { if (temp && s_pool.Contains(temp)) temp.m_inPool = true; }
    }

    public static class Graphics
    {
        // Copies the source's pixels into the destination, scaled to its size (the engine's default blit material copies).
        public static void Blit(Texture source, RenderTexture dest)
        {
            // Unlike Unity, this blit leaves RenderTexture.active unchanged, where the engine
            // makes dest the active render target, and it takes the nearest texel whatever the
            // source's filterMode.
            if (dest == null || source == null) return;
            dest.Create();
            if (source is RenderTexture srt) srt.Create();
            int w = dest.width, h = dest.height;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    dest.m_pixels[y * w + x] = source.Sample((x + 0.5f) / w, (y + 0.5f) / h);
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (texture == null) { Debug.LogError("Sprite.Create: texture is null"); return null; }
            if (rect.x < 0 || rect.y < 0 || rect.xMax > texture.width || rect.yMax > texture.height) { Debug.LogError("Could not create sprite: the rect lies outside the texture."); return null; }
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, name = texture.name };
        }
    }
}
