// Stand-in for the Unity engine: textures (Texture, Texture2D, RenderTexture, Sprite, Rect, ImageConversion).
// No GPU: pixels are kept in memory (blank until written); LoadImage reads a PNG/JPEG header for its real size.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity textures by keeping sizes, formats and pixels in plain fields and arrays.
    /// Texture2D's Color32 pixels are created on first access, and readability guards every pixel
    /// call. GetRawTextureData sizes its buffer from the format and the mip chain. LoadImage uses
    /// ImageConversion.TryReadSize only to find the image's dimensions. ReadPixels copies from the
    /// active RenderTexture, which has pixels only after its internal Clear.
    /// </summary>
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, DXT1 = 10, DXT5 = 12, RGBAHalf = 17, RGBAFloat = 20 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, ARGBFloat = 11 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

    [Serializable]
    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public override string ToString() => $"(x:{x:F2}, y:{y:F2}, width:{width:F2}, height:{height:F2})";
    }

    public class Texture : Object
    {
        internal int m_Width, m_Height;
        public virtual int width { get => m_Width; set => m_Width = value; }
        public virtual int height { get => m_Height; set => m_Height = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public TextureWrapMode wrapModeU { get => wrapMode; set => wrapMode = value; }
        public TextureWrapMode wrapModeV { get => wrapMode; set => wrapMode = value; }
        public int anisoLevel { get; set; } = 1;
    }

    public class Texture2D : Texture
    {
        Color32[] m_Pixels;
        bool m_Readable = true;
        static Texture2D s_White;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            m_Width = Math.Max(1, width);
            m_Height = Math.Max(1, height);
            format = textureFormat;
            mipmap = mipChain;
            this.linear = linear;
        }

        public TextureFormat format { get; private set; }
        internal bool mipmap;
        internal bool linear;
        public int mipmapCount => mipmap ? 1 + (int)Math.Floor(Math.Log(Math.Max(m_Width, m_Height), 2)) : 1;

        public static Texture2D whiteTexture
        {
            get
            {
                if (s_White == null)
                {
                    s_White = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    var white = new Color32[16];
                    for (int i = 0; i < 16; i++) white[i] = new Color32(255, 255, 255, 255);
                    s_White.SetPixels32(white);
                }
                return s_White;
            }
        }

        void CheckReadable()
        {
            if (!m_Readable) throw new UnityException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");
        }

        Color32[] Pixels => m_Pixels ?? (m_Pixels = new Color32[m_Width * m_Height]);

        public void SetPixel(int x, int y, Color color)
        {
            CheckReadable();
            if (x < 0 || y < 0 || x >= m_Width || y >= m_Height) return;
            Pixels[y * m_Width + x] = color;
        }

        public void SetPixels(Color[] colors)
        {
            CheckReadable();
            if (colors.Length != m_Width * m_Height) throw new ArgumentException("Array size must be at least width*height");
            var p = Pixels;
            for (int i = 0; i < p.Length; i++) p[i] = colors[i];
        }

        public void SetPixels32(Color32[] colors)
        {
            CheckReadable();
            if (colors.Length != m_Width * m_Height) throw new ArgumentException("Array size must be at least width*height");
            Array.Copy(colors, Pixels, colors.Length);
        }

        public Color32[] GetPixels32()
        {
            CheckReadable();
            return (Color32[])Pixels.Clone();
        }

        public void Apply() => Apply(true, false);

        /// <summary>
        /// updateMipmaps is ignored and nothing is uploaded, unlike Unity, which regenerates mip
        /// levels and sends the pixels to the GPU. Only makeNoLongerReadable has an effect here: it
        /// drops the pixel array and blocks further reads.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            CheckReadable();
            if (makeNoLongerReadable) { m_Readable = false; m_Pixels = null; }
        }

        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            m_Width = Math.Max(1, width);
            m_Height = Math.Max(1, height);
            this.format = format;
            mipmap = hasMipMap;
            m_Pixels = null;
            return true;
        }

        /// <summary>Compresses to DXT1 (opaque formats) or DXT5 (with alpha), as the engine does.</summary>
        public void Compress(bool highQuality)
        {
            CheckReadable();
            // Only the format tag changes and the pixels stay as Color32. GetRawTextureData then
            // returns a zero-filled buffer of DXT size, unlike Unity, which returns the compressed
            // blocks.
            format = format == TextureFormat.RGB24 ? TextureFormat.DXT1 : TextureFormat.DXT5;
        }

        public byte[] GetRawTextureData()
        {
            CheckReadable();
            long total = 0;
            int w = m_Width, h = m_Height;
            for (int level = 0; level < mipmapCount; level++)
            {
                total += LevelSize(w, h);
                w = Math.Max(1, w / 2);
                h = Math.Max(1, h / 2);
            }
            var data = new byte[total];
            // Only the top level is filled, and only for the three uncompressed byte formats. Mip
            // levels and every other format stay zero, unlike Unity, which returns the texture's
            // actual data.
            if (m_Pixels != null && (format == TextureFormat.RGBA32 || format == TextureFormat.ARGB32 || format == TextureFormat.RGB24))
            {
                int bpp = format == TextureFormat.RGB24 ? 3 : 4;
                for (int i = 0; i < m_Pixels.Length; i++)
                {
                    var c = m_Pixels[i];
                    int o = i * bpp;
                    if (format == TextureFormat.ARGB32) { data[o] = c.a; data[o + 1] = c.r; data[o + 2] = c.g; data[o + 3] = c.b; }
                    else { data[o] = c.r; data[o + 1] = c.g; data[o + 2] = c.b; if (bpp == 4) data[o + 3] = c.a; }
                }
            }
            return data;
        }

        long LevelSize(int w, int h)
        {
            switch (format)
            {
                case TextureFormat.DXT1: return (long)((w + 3) / 4) * ((h + 3) / 4) * 8;
                case TextureFormat.DXT5: return (long)((w + 3) / 4) * ((h + 3) / 4) * 16;
                case TextureFormat.Alpha8: return (long)w * h;
                case TextureFormat.RGB24: return (long)w * h * 3;
                case TextureFormat.RGBAHalf: return (long)w * h * 8;
                case TextureFormat.RGBAFloat: return (long)w * h * 16;
                default: return (long)w * h * 4;
            }
        }

        /// <summary>Copies from RenderTexture.active; nothing is rendered here, so the copied pixels are the target's (blank).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            CheckReadable();
            var active = RenderTexture.active;
            int w = (int)source.width, h = (int)source.height;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int tx = destX + x, ty = destY + y;
                    if (tx < 0 || ty < 0 || tx >= m_Width || ty >= m_Height) continue;
                    Pixels[ty * m_Width + tx] = active != null ? active.ReadPixel((int)source.x + x, (int)source.y + y) : new Color32();
                }
        }

        /// <summary>Reads the size from a PNG (IHDR) or JPEG (SOF) header and resizes; pixels stay blank (no decoder).</summary>
        internal bool LoadImageHeader(byte[] data, bool markNonReadable)
        {
            if (!ImageConversion.TryReadSize(data, out int w, out int h, out bool alpha)) return false;
            Reinitialize(w, h, alpha ? TextureFormat.RGBA32 : TextureFormat.RGB24, mipmap);
            if (markNonReadable) m_Readable = false;
            return true;
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null) return false;
            return tex.LoadImageHeader(data, markNonReadable);
        }

        internal static bool TryReadSize(byte[] d, out int width, out int height, out bool alpha)
        {
            width = height = 0;
            alpha = false;
            if (d.Length >= 33 && d[0] == 0x89 && d[1] == (byte)'P' && d[2] == (byte)'N' && d[3] == (byte)'G' &&
                d[12] == (byte)'I' && d[13] == (byte)'H' && d[14] == (byte)'D' && d[15] == (byte)'R')
            {
                width = (d[16] << 24) | (d[17] << 16) | (d[18] << 8) | d[19];
                height = (d[20] << 24) | (d[21] << 16) | (d[22] << 8) | d[23];
                int colorType = d[25];
                alpha = colorType == 4 || colorType == 6;
                return width > 0 && height > 0;
            }
            if (d.Length >= 4 && d[0] == 0xFF && d[1] == 0xD8)
            {
                int i = 2;
                while (i + 9 < d.Length)
                {
                    if (d[i] != 0xFF) { i++; continue; }
                    byte marker = d[i + 1];
                    if (marker == 0xD8 || marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7)) { i += 2; continue; }
                    int len = (d[i + 2] << 8) | d[i + 3];
                    if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                    {
                        height = (d[i + 5] << 8) | d[i + 6];
                        width = (d[i + 7] << 8) | d[i + 8];
                        return width > 0 && height > 0;
                    }
                    i += 2 + len;
                }
            }
            return false;
        }
    }

    public class RenderTexture : Texture
    {
        Color32[] m_Pixels;

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            m_Width = width;
            m_Height = height;
            this.depth = depth;
            this.format = format;
        }

        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        /// <summary>
        /// Create allocates nothing and always reports success, unlike Unity, which allocates the
        /// texture on the GPU. Pixels exist only after Clear, so until then ReadPixel returns a
        /// zero colour.
        /// </summary>
        public bool Create() => true;
        public void Release() => m_Pixels = null;

        internal void Clear(Color color)
        {
            m_Pixels = new Color32[Math.Max(1, m_Width) * Math.Max(1, m_Height)];
            Color32 c = color;
            for (int i = 0; i < m_Pixels.Length; i++) m_Pixels[i] = c;
        }

        internal Color32 ReadPixel(int x, int y)
        {
            if (m_Pixels == null || x < 0 || y < 0 || x >= m_Width || y >= m_Height) return new Color32();
            return m_Pixels[y * m_Width + x];
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (texture == null) return null;
            if (rect.x < 0 || rect.y < 0 || rect.x + rect.width > texture.width || rect.y + rect.height > texture.height)
            {
                Debug.LogError("Could not create sprite (" + rect.x + ", " + rect.y + ", " + rect.width + ", " + rect.height + ") from a " + texture.width + "x" + texture.height + " texture.");
                return null;
            }
            return new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit,
                name = texture.name
            };
        }
    }
}
