// Stand-in for the engine's textures, render textures, blits, PNG loading and sprites (pixels kept in memory).
using System;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }

    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

    public class Texture : Object
    {
        internal int w, h;
        private Color[] px;

        public int width => w;
        public int height => h;
        public TextureWrapMode wrapMode { get; set; }

        // Row by row from the bottom left; a new texture is white.
        internal Color[] Pixels
        {
            get
            {
                if (px == null || px.Length != w * h)
                {
                    px = new Color[w * h];
                    for (int i = 0; i < px.Length; i++) px[i] = Color.white;
                }
                return px;
            }
            set => px = value;
        }

        internal static Color32 To32(Color c) =>
            new Color32(B(c.r), B(c.g), B(c.b), B(c.a));

        internal static Color From32(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);

        private static byte B(float v) => (byte)Math.Round(Math.Clamp(v, 0f, 1f) * 255f);
    }

    public sealed class Texture2D : Texture
    {
        public TextureFormat format { get; private set; }
        public bool mipChain { get; private set; }
        // The bytes given to LoadImage.
        internal byte[] encoded;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            w = Math.Max(0, width);
            h = Math.Max(0, height);
            format = textureFormat;
            this.mipChain = mipChain;
            name = "";
        }

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != w * h)
                throw new ArgumentException("Texture2D.SetPixels: array size does not match the texture (" + w + "x" + h + ")");
            Pixels = (Color[])colors.Clone();
        }

        public Color32[] GetPixels32()
        {
            Color[] p = Pixels;
            var r = new Color32[p.Length];
            for (int i = 0; i < p.Length; i++) r[i] = To32(p[i]);
            return r;
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != w * h)
                throw new ArgumentException("Texture2D.SetPixels32: array size does not match the texture (" + w + "x" + h + ")");
            var p = new Color[colors.Length];
            for (int i = 0; i < p.Length; i++) p[i] = From32(colors[i]);
            Pixels = p;
        }

        /// <summary>
        /// Does nothing in this stub; in Unity, Apply uploads the changed pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        // Copies a block from RenderTexture.active into this texture at destX, destY.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            RenderTexture src = RenderTexture.active;
            // With no active render texture this returns untouched, whereas Unity then reads from
            // the screen.
            if (src == null) return;
            Color[] from = src.Pixels, to = Pixels;
            int sx = (int)source.x, sy = (int)source.y, sw = (int)source.width, sh = (int)source.height;
            for (int y = 0; y < sh; y++)
                for (int x = 0; x < sw; x++)
                {
                    int fx = sx + x, fy = sy + y, tx = destX + x, ty = destY + y;
                    if (fx < 0 || fy < 0 || fx >= src.w || fy >= src.h || tx < 0 || ty < 0 || tx >= w || ty >= h) continue;
                    to[ty * w + tx] = from[fy * src.w + fx];
                }
        }

        internal void Resize(int width, int height)
        {
            w = width;
            h = height;
            Pixels = null;
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public int depth { get; private set; }
        public RenderTextureFormat format { get; private set; }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.Default)
        {
            w = width;
            h = height;
            this.depth = depth;
            this.format = format;
            name = "";
        }

        /// <summary>
        /// Always a new texture, unlike Unity, which reuses pooled temporary textures of matching
        /// size and format.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0,
            RenderTextureFormat format = RenderTextureFormat.Default) => new RenderTexture(width, height, depthBuffer, format);

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (active == temp) active = null;
        }
    }

    public static class Graphics
    {
        // Copies source into dest, scaled by nearest pixel.
        public static void Blit(Texture source, RenderTexture dest)
        {
            // Unlike Unity, which leaves dest as the active render target after a blit, this never
            // changes RenderTexture.active.
            if (source == null || dest == null || dest.w == 0 || dest.h == 0) return;
            Color[] to = dest.Pixels;
            if (source.w == 0 || source.h == 0) return;
            Color[] from = source.Pixels;
            for (int y = 0; y < dest.h; y++)
                for (int x = 0; x < dest.w; x++)
                    to[y * dest.w + x] = from[(y * source.h / dest.h) * source.w + x * source.w / dest.w];
        }
    }

    public static class ImageConversion
    {
        // Reads a PNG's size from its header and keeps the bytes; the pixels stay white. False when not a PNG.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            // Only PNG is accepted, unlike Unity, which also decodes JPG data.
            byte[] sig = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (tex == null || data == null || data.Length < 24) return false;
            for (int i = 0; i < 8; i++) if (data[i] != sig[i]) return false;
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            int width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            int height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            if (width <= 0 || height <= 0) return false;
            tex.Resize(width, height);
            tex.encoded = (byte[])data.Clone();
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        // In pixels, as the engine reports it.
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            return new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit,
                name = texture != null ? texture.name : "",
            };
        }
    }
}
