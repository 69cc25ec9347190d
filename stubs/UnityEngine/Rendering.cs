// Stand-in for Unity (UnityEngine): cameras that draw an empty scene, textures held in memory, and
// image files read and written through System.Drawing.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGB24 = 3,
        RGBA32 = 4,
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;

        public static int height { get; private set; } = 1080;

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
        }
    }

    public class Shader : Object
    {
        public static Shader Find(string name)
        {
            // Every name yields a new shader here; Unity returns null for a shader it cannot find.
            return new Shader();
        }
    }

    public class Material : Object
    {
        public Material(Shader shader)
        {
        }

        public Texture mainTexture { get; set; }
    }

    public class MeshRenderer : Component
    {
        public bool enabled { get; set; } = true;
    }

    public sealed class Camera : Behaviour
    {
        public static Camera[] allCameras
        {
            get { return PlayerLoop.Live.OfType<Camera>().Where(c => c.enabled).ToArray(); }
        }

        public Color backgroundColor { get; set; }

        public float depth { get; set; }

        public Rect rect { get; set; } = new Rect(0, 0, 1, 1);

        public RenderTexture targetTexture { get; set; }

        // An empty scene: the background colour over the camera's viewport.
        public void Render()
        {
            RenderTexture target = targetTexture;
            if (target == null)
            {
                return;
            }
            int right = (int)Math.Min(target.width, (rect.x + rect.width) * target.width);
            int top = (int)Math.Min(target.height, (rect.y + rect.height) * target.height);
            for (int y = (int)(rect.y * target.height); y < top; y++)
            {
                for (int x = (int)(rect.x * target.width); x < right; x++)
                {
                    target.Pixels[y * target.width + x] = backgroundColor;
                }
            }
        }
    }

    public class Texture : Object
    {
        internal Color[] Pixels;

        public int width { get; protected set; }

        public int height { get; protected set; }

        protected void resize(int w, int h)
        {
            width = w;
            height = h;
            Pixels = new Color[w * h];
        }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height)
        {
            var texture = new RenderTexture();
            texture.resize(width, height);
            return texture;
        }

        /// <summary>
        /// Does nothing here; Unity returns the texture to its pool of temporaries.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp)
        {
        }
    }

    /// <summary>
    /// Pixels are held in Unity's order, row 0 at the bottom.
    /// </summary>
    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            resize(width, height);
            format = textureFormat;
        }

        public TextureFormat format { get; private set; }

        /// <summary>
        /// Does nothing here, since pixel changes take effect at once; Unity needs Apply to upload
        /// them to the GPU.
        /// </summary>
        public void Apply()
        {
        }

        /// <summary>
        /// The mip level is ignored, as only one level exists here.
        /// </summary>
        public Color[] GetPixels(int miplevel)
        {
            return (Color[])Pixels.Clone();
        }

        public void SetPixels(Color[] colors, int miplevel)
        {
            Array.Copy(colors, Pixels, Pixels.Length);
        }

        public Color32[] GetPixels32()
        {
            return Array.ConvertAll(Pixels, c => (Color32)c);
        }

        public void SetPixels32(Color32[] colors)
        {
            for (int i = 0; i < Pixels.Length; i++)
            {
                Pixels[i] = colors[i];
            }
        }

        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            RenderTexture from = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
            {
                Array.Copy(from.Pixels, ((int)source.y + y) * from.width + (int)source.x, Pixels, (destY + y) * width + destX, (int)source.width);
            }
        }

        // Bilinear sampling with Unity's default repeat wrap mode.
        public Color GetPixelBilinear(float u, float v)
        {
            float x = u * width - 0.5f;
            float y = v * height - 0.5f;
            int x0 = (int)Math.Floor(x);
            int y0 = (int)Math.Floor(y);
            float fx = x - x0;
            float fy = y - y0;
            Color bottom = lerp(texel(x0, y0), texel(x0 + 1, y0), fx);
            Color top = lerp(texel(x0, y0 + 1), texel(x0 + 1, y0 + 1), fx);
            return lerp(bottom, top, fy);
        }

        // Takes the decoded size, and RGB24 for a JPEG or RGBA32 otherwise.
        public bool LoadImage(byte[] data)
        {
            // Data that System.Drawing cannot decode throws here, where Unity's LoadImage returns
            // false.
            using (var bitmap = new Bitmap(new MemoryStream(data)))
            {
                format = bitmap.RawFormat.Equals(ImageFormat.Jpeg) ? TextureFormat.RGB24 : TextureFormat.RGBA32;
                resize(bitmap.Width, bitmap.Height);
                int[] argb = new int[Pixels.Length];
                BitmapData locked = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                Marshal.Copy(locked.Scan0, argb, 0, argb.Length);
                bitmap.UnlockBits(locked);
                for (int i = 0; i < argb.Length; i++)
                {
                    int p = argb[flip(i)];
                    Pixels[i] = new Color32((byte)(p >> 16), (byte)(p >> 8), (byte)p, (byte)(p >> 24));
                }
            }
            return true;
        }

        public byte[] EncodeToJPG()
        {
            int[] argb = new int[Pixels.Length];
            for (int i = 0; i < argb.Length; i++)
            {
                Color32 c = Pixels[i];
                argb[flip(i)] = (c.a << 24) | (c.r << 16) | (c.g << 8) | c.b;
            }
            using (var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb))
            using (var stream = new MemoryStream())
            {
                BitmapData locked = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                Marshal.Copy(argb, 0, locked.Scan0, argb.Length);
                bitmap.UnlockBits(locked);
                bitmap.Save(stream, ImageFormat.Jpeg);
                return stream.ToArray();
            }
        }

        // The same pixel in a top-down bitmap.
        private int flip(int i)
        {
            return (height - 1 - i / width) * width + i % width;
        }

        private Color texel(int x, int y)
        {
            return Pixels[(y % height + height) % height * width + (x % width + width) % width];
        }

        private static Color lerp(Color a, Color b, float t)
        {
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
    }
}
