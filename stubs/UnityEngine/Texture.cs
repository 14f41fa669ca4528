// Stands in for the engine's textures and sprites (Texture, Texture2D, Sprite): pixels kept in
// memory with rows bottom to top as the engine has them; PNG/JPEG decoded by StbImageSharp and
// encoded by StbImageWriteSharp.
using System;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        // RGBA, row 0 at the bottom.
        Color32[] pixels;

        public Texture2D(int width, int height)
        {
            Init(width, height);
        }

        void Init(int w, int h)
        {
            width = w;
            height = h;
            pixels = new Color32[w * h];
        }

        // Decodes PNG or JPEG data and takes the image's size. False (texture unchanged) when the
        // data is not an image.
        public bool LoadImage(byte[] data)
        {
            ImageResult img;
            try {
                img = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            } catch (Exception) {
                return false;
            }
            Init(img.Width, img.Height);
            for (int y = 0; y < height; y++) {
                int src = (height - 1 - y) * width * 4;
                for (int x = 0; x < width; x++, src += 4) {
                    pixels[y * width + x] = new Color32(img.Data[src], img.Data[src + 1], img.Data[src + 2], img.Data[src + 3]);
                }
            }
            return true;
        }

        // Pixels as RGBA bytes, top row first, for the encoder.
        byte[] topDownBytes()
        {
            var bytes = new byte[width * height * 4];
            int i = 0;
            for (int y = height - 1; y >= 0; y--) {
                for (int x = 0; x < width; x++) {
                    var c = pixels[y * width + x];
                    bytes[i++] = c.r; bytes[i++] = c.g; bytes[i++] = c.b; bytes[i++] = c.a;
                }
            }
            return bytes;
        }

        public byte[] EncodeToJPG(int quality = 75)
        {
            using (var ms = new MemoryStream()) {
                new ImageWriter().WriteJpg(topDownBytes(), width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms, quality);
                return ms.ToArray();
            }
        }

        public Color32[] GetPixels32()
        {
            return (Color32[])pixels.Clone();
        }

        public void SetPixels32(Color32[] colors)
        {
            Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));
        }

        public Color[] GetPixels()
        {
            return GetPixels(0, 0, width, height);
        }

        // A block of w x h pixels from (x, y), rows bottom to top; positions outside the texture
        // take the nearest edge pixel.
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var colors = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++) {
                int sy = Math.Clamp(y + j, 0, height - 1);
                for (int i = 0; i < blockWidth; i++) {
                    var c = pixels[sy * width + Math.Clamp(x + i, 0, width - 1)];
                    colors[j * blockWidth + i] = new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
                }
            }
            return colors;
        }

        public void SetPixels(Color[] colors)
        {
            int n = Math.Min(colors.Length, pixels.Length);
            for (int i = 0; i < n; i++) {
                var c = colors[i];
                pixels[i] = new Color32(toByte(c.r), toByte(c.g), toByte(c.b), toByte(c.a));
            }
        }

        static byte toByte(float v)
        {
            return (byte)Math.Round(Math.Clamp(v, 0f, 1f) * 255f);
        }

        // Changes the size; the contents are blank afterwards, as the engine leaves them undefined.
        public bool Resize(int width, int height)
        {
            Init(width, height);
            return true;
        }

        // Uploading to the graphics card has no counterpart here.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return new Sprite { texture = texture, rect = rect };
        }
    }
}
