// Stand-in for UnityEngine's Texture, Texture2D, RenderTexture, Graphics and ImageConversion (the engine can't be had here): only what the plug-in calls.
using System;
using StbImageSharp;

namespace UnityEngine
{
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum TextureFormat { ARGB32 = 5, RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }

    public partial class Texture : Object
    {
        // Pixels row by row from the bottom row up, as Unity keeps them.
        internal Color32[] pixels = new Color32[0];
        internal int w, h;

        public virtual int width { get => w; set => w = value; }
        public virtual int height { get => h; set => h = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;

        internal void Resize(int width, int height)
        {
            w = width;
            h = height;
            pixels = new Color32[width * height];
        }

        // Samples at normalized (u, v) the way the texture's filter and wrap modes say.
        internal Color Sample(float u, float v)
        {
            if (w == 0 || h == 0) return Color.clear;
            float fx = u * w - 0.5f, fy = v * h - 0.5f;
            if (filterMode == FilterMode.Point) return Texel(Mathf.FloorToInt(fx + 0.5f), Mathf.FloorToInt(fy + 0.5f));
            int x0 = Mathf.FloorToInt(fx), y0 = Mathf.FloorToInt(fy);
            float tx = fx - x0, ty = fy - y0;
            Color a = Color.Lerp(Texel(x0, y0), Texel(x0 + 1, y0), tx);
            Color b = Color.Lerp(Texel(x0, y0 + 1), Texel(x0 + 1, y0 + 1), tx);
            return Color.Lerp(a, b, ty);
        }

        private Color Texel(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Clamp)
            {
                x = Math.Max(0, Math.Min(w - 1, x));
                y = Math.Max(0, Math.Min(h - 1, y));
            }
            else
            {
                x = ((x % w) + w) % w;
                y = ((y % h) + h) % h;
            }
            return pixels[y * w + x];
        }

        internal override void OnCloned() => pixels = (Color32[])pixels.Clone();
    }

    public partial class Texture2D : Texture
    {
        /// <summary>
        /// The format and mipChain arguments are ignored and pixels are always Color32 with no mip
        /// levels; Unity allocates the asked format and a mip chain when mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Resize(width, height);
        }

        public override int width { get => w; set => throw new InvalidOperationException("Texture2D width can't be set."); }
        public override int height { get => h; set => throw new InvalidOperationException("Texture2D height can't be set."); }

        public void SetPixels(Color[] colors)
        {
            if (colors.Length < pixels.Length) throw new ArgumentException("Texture2D.SetPixels: array size is too small.");
            for (int i = 0; i < pixels.Length; i++) pixels[i] = colors[i];
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length < pixels.Length) throw new ArgumentException("Texture2D.SetPixels32: array size is too small.");
            Array.Copy(colors, pixels, pixels.Length);
        }

        public Color32[] GetPixels32() => (Color32[])pixels.Clone();

        /// <summary>
        /// Out-of-range coordinates are always clamped here, whatever wrapMode says; Unity repeats
        /// them when the wrap mode is Repeat.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[Math.Max(0, Math.Min(h - 1, y)) * w + Math.Max(0, Math.Min(w - 1, x))];

        /// <summary>
        /// Does nothing here, since pixels are read straight from the array; Unity's Apply uploads
        /// the changed pixels to the GPU.
        /// </summary>
        public void Apply() { }

        // Reads a block of RenderTexture.active into this texture at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture rt = RenderTexture.active;
            if (rt == null) throw new InvalidOperationException("ReadPixels: no RenderTexture is active.");
            int sx = (int)source.x, sy = (int)source.y, sw = (int)source.width, sh = (int)source.height;
            for (int y = 0; y < sh; y++)
                for (int x = 0; x < sw; x++)
                {
                    int rx = sx + x, ry = sy + y, tx = destX + x, ty = destY + y;
                    if (rx < 0 || ry < 0 || rx >= rt.w || ry >= rt.h || tx < 0 || ty < 0 || tx >= w || ty >= h) continue;
                    pixels[ty * w + tx] = rt.pixels[ry * rt.w + rx];
                }
        }
    }

    public partial class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public RenderTexture(int width, int height, int depth) => Resize(width, height);

        /// <summary>
        /// Always makes a fresh texture and ignores format and readWrite; Unity reuses pooled
        /// temporaries, and ReleaseTemporary here destroys the texture rather than returning it to
        /// a pool.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            => new RenderTexture(width, height, depthBuffer);

        public static void ReleaseTemporary(RenderTexture temp) => DestroyImmediate(temp);
    }

    public static partial class Graphics
    {
        // Copies the source into the render texture, scaled to its size with the source's filtering.
        public static void Blit(Texture source, RenderTexture dest)
        {
            for (int y = 0; y < dest.h; y++)
                for (int x = 0; x < dest.w; x++)
                    dest.pixels[y * dest.w + x] = source.Sample((x + 0.5f) / dest.w, (y + 0.5f) / dest.h);
        }
    }

    public static partial class ImageConversion
    {
        // Decodes a PNG/JPG; the texture takes the image's size. Rows are turned bottom-up as Unity keeps them.
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            ImageResult img;
            try { img = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            tex.Resize(img.Width, img.Height);
            for (int y = 0; y < img.Height; y++)
                for (int x = 0; x < img.Width; x++)
                {
                    int s = ((img.Height - 1 - y) * img.Width + x) * 4;
                    tex.pixels[y * img.Width + x] = new Color32(img.Data[s], img.Data[s + 1], img.Data[s + 2], img.Data[s + 3]);
                }
            return true;
        }
    }
}
