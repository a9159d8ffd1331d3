// Stand-in for the Unity engine: textures that keep their pixels, PNG via BigGustave, RenderTexture, Graphics.Blit, Sprite, Material, renderers.
using System;
using System.Collections.Generic;
using System.IO;
using BigGustave;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum SpriteDrawMode { Simple, Sliced, Tiled }

    // Pixels are kept row by row from the bottom row up, as in Unity.
    public class Texture : Object
    {
        internal Color[] px = new Color[0];
        internal int w, h;
        public virtual int width { get { return w; } set { } }
        public virtual int height { get { return h; } set { } }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }

        internal void Size(int width, int height)
        {
            w = Math.Max(0, width);
            h = Math.Max(0, height);
            px = new Color[w * h];
        }
        internal Color At(int x, int y)
        {
            if (w == 0 || h == 0) return Color.clear;
            // Out-of-range coordinates are always clamped to the edge, whatever wrapMode says.
            // Unity clamps or repeats them according to the wrap mode.
            return px[Mathf.Clamp(y, 0, h - 1) * w + Mathf.Clamp(x, 0, w - 1)];
        }
    }

    public class Texture2D : Texture
    {
        public TextureFormat format { get; private set; } = TextureFormat.RGBA32;

        public Texture2D(int width, int height) { Size(width, height); }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { Size(width, height); format = textureFormat; }

        static Texture2D white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (white != null) return white;
                white = new Texture2D(4, 4);
                for (int i = 0; i < white.px.Length; i++) white.px[i] = Color.white;
                return white;
            }
        }

        public Color GetPixel(int x, int y) { return At(x, y); }
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < w && y < h) px[y * w + x] = color; }
        public Color[] GetPixels() { return (Color[])px.Clone(); }
        public void SetPixels(Color[] colors)
        {
            if (colors.Length != px.Length) throw new ArgumentException("Array size must be at least width*height");
            Array.Copy(colors, px, px.Length);
        }
        /// <summary>
        /// Pixels live only in px, so Apply has nothing to upload. In Unity, Apply copies the pixel
        /// changes to the GPU.
        /// </summary>
        public void Apply() { }

        // Reads from RenderTexture.active (bottom-left origin) into this texture at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture rt = RenderTexture.active;
            // This stub throws when no RenderTexture is active, whereas Unity reads from the
            // screen instead.
            if (rt == null) throw new InvalidOperationException("ReadPixels needs an active RenderTexture");
            int sx = (int)source.x, sy = (int)source.y;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    if (sx + x < rt.w && sy + y < rt.h) SetPixel(destX + x, destY + y, rt.px[(sy + y) * rt.w + sx + x]);
        }
    }

    public static class ImageConversion
    {
        // Replaces the texture's size and pixels with the PNG's; false on bad data.
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            Png png;
            try { png = Png.Open(data); }
            catch (Exception) { return false; }
            tex.Size(png.Width, png.Height);
            for (int y = 0; y < png.Height; y++)
                for (int x = 0; x < png.Width; x++)
                {
                    Pixel p = png.GetPixel(x, y);
                    tex.px[(png.Height - 1 - y) * png.Width + x] = new Color32(p.R, p.G, p.B, p.A);
                }
            return true;
        }

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            var b = PngBuilder.Create(tex.w, tex.h, true);
            for (int y = 0; y < tex.h; y++)
                for (int x = 0; x < tex.w; x++)
                {
                    Color32 c = tex.px[(tex.h - 1 - y) * tex.w + x];
                    b.SetPixel(new Pixel(c.r, c.g, c.b, c.a, false), x, y);
                }
            using (var ms = new MemoryStream())
            {
                b.Save(ms);
                return ms.ToArray();
            }
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public RenderTexture(int width, int height, int depth) { Size(width, height); }
        /// <summary>
        /// This always makes a fresh texture and ignores format and readWrite, whereas Unity reuses
        /// textures from a pool.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) { return new RenderTexture(width, height, depthBuffer); }
        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null) temp.destroyed = true; }
    }

    public static class Graphics
    {
        // Samples src at uv = offset + dst uv * scale (nearest pixel).
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            for (int y = 0; y < dest.h; y++)
                for (int x = 0; x < dest.w; x++)
                {
                    float u = offset.x + (x + 0.5f) / dest.w * scale.x, v = offset.y + (y + 0.5f) / dest.h * scale.y;
                    dest.px[y * dest.w + x] = source.At(Mathf.FloorToInt(u * source.w), Mathf.FloorToInt(v * source.h));
                }
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect { get { return rect; } }

        /// <summary>
        /// pivot and pixelsPerUnit are dropped, so the sprite keeps only texture and rect, unlike
        /// Unity, which stores both.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) { return new Sprite { texture = texture, rect = rect }; }
    }

    public class Material : Object
    {
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        public Material() { }
        public Material(Material source)
        {
            name = source.name;
            foreach (var kv in source.floats) floats[kv.Key] = kv.Value;
        }
        public float GetFloat(string name) { float v; return floats.TryGetValue(name, out v) ? v : 0f; }
        public void SetFloat(string name, float value) { floats[name] = value; }
    }

    public class Renderer : Component
    {
        Material shared;
        int owner;
        public int sortingOrder { get; set; }
        // Like Unity: the first use makes this renderer its own copy (a clone gets its own on first use too).
        public Material material
        {
            get
            {
                if (owner != id) { shared = shared == null ? new Material() : new Material(shared); owner = id; }
                return shared;
            }
        }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public Vector2 size { get; set; } = Vector2.one;
        public SpriteDrawMode drawMode { get; set; }
    }
}
