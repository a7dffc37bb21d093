// Stand-in for UnityEngine's Texture, Texture2D, RenderTexture and Sprite (pixels kept in memory).
using System;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        public Color[] pixels = new Color[0];   // row by row from the bottom; a host may paint a RenderTexture here
        protected int w, h;
        public int width => w;
        public int height => h;
        public int anisoLevel = 1;
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode;
        protected void Size(int x, int y) { w = x; h = y; pixels = new Color[x * y]; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) => Size(width, height);
        public void Reinitialize(int width, int height) => Size(width, height);
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < w && y < h) pixels[y * w + x] = c; }
        public void SetPixels(Color[] c) => Array.Copy(c, pixels, Math.Min(c.Length, pixels.Length));
        public Color GetPixel(int x, int y) => wrapMode == TextureWrapMode.Repeat
            ? pixels[((y % h + h) % h) * w + (x % w + w) % w] : pixels[Mathf.Clamp(y, 0, h - 1) * w + Mathf.Clamp(x, 0, w - 1)];
        public Color GetPixelBilinear(float u, float v)
        {
            float x = u * w - 0.5f, y = v * h - 0.5f; int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y); float fx = x - x0, fy = y - y0;
            return Color.Lerp(Color.Lerp(GetPixel(x0, y0), GetPixel(x0 + 1, y0), fx), Color.Lerp(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), fx), fy);
        }
        public Color32[] GetPixels32() => Array.ConvertAll(pixels, c => new Color32(B(c.r), B(c.g), B(c.b), B(c.a)));
        static byte B(float f) => (byte)Mathf.Clamp(Mathf.RoundToInt(f * 255f), 0, 255);
        /// <summary>
        /// The body is empty here because pixels are read straight from memory, while in Unity
        /// Apply uploads the changed pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
        public void ReadPixels(Rect src, int dx, int dy, bool recalculateMipMaps = true)
        {
            // With no active RenderTexture this writes default(Color), transparent black, while
            // Unity then reads from the screen.
            var rt = RenderTexture.active;
            for (int y = 0; y < (int)src.height; y++)
                for (int x = 0; x < (int)src.width; x++)
                    SetPixel(dx + x, dy + y, rt == null ? default(Color) : rt.pixels[((int)src.y + y) * rt.width + (int)src.x + x]);
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active;
        public RenderTexture(int width, int height, int depth) => Size(width, height);
    }

    public class Sprite : Object
    {
        public Texture2D texture; public Rect rect; public Vector2 pivot; public float pixelsPerUnit;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
            => new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit, name = texture.name };
    }
}
