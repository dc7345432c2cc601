// Stand-in for UnityEngine.Texture / Texture2D (Unity engine, not available here): textures are pixel arrays in
// memory (row 0 at the bottom, as in Unity); PNG is decoded and encoded for real, JPEG only gives its size.
using System;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        Color32[] pixels;

        /// <summary>
        /// Format and mipmap are ignored, and every texture keeps Color32 pixels, unlike Unity,
        /// where formats such as Alpha8 or RGB24 store fewer channels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipmap)
        {
            Reinitialize(width, height);
        }

        internal static Texture2D Blank(int w, int h, Color32 color)
        {
            Texture2D tex = new Texture2D(w, h, TextureFormat.ARGB32, false);
            Array.Fill(tex.pixels, color);
            return tex;
        }

        void Reinitialize(int w, int h)
        {
            width = w;
            height = h;
            pixels = new Color32[w * h];
        }

        internal override Object CloneAsset()
        {
            Texture2D copy = (Texture2D)base.CloneAsset();
            copy.pixels = (Color32[])pixels.Clone();
            return copy;
        }

        public bool LoadImage(byte[] data)
        {
            int w, h;
            Color32[] decoded;
            if (!PngCodec.TryDecode(data, out w, out h, out decoded))
            {
                if (!PngCodec.TryReadJpegSize(data, out w, out h)) return false;
                decoded = Blank(w, h, new Color32(255, 255, 255, 255)).pixels;
            }
            width = w;
            height = h;
            pixels = decoded;
            return true;
        }

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            Color[] block = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    block[j * blockWidth + i] = pixels[(y + j) * width + x + i];
            return block;
        }

        public void SetPixels(Color[] colors) { SetPixels(0, 0, width, height, colors); }

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            if (colors.Length < blockWidth * blockHeight) throw new ArgumentException("Array size must be at least width*height");
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    pixels[(y + j) * width + x + i] = colors[j * blockWidth + i];
        }

        // Uploads to the graphics card in Unity; pixels here are already in their final place.
        public void Apply() { }

        public byte[] EncodeToPNG() { return PngCodec.Encode(width, height, pixels); }

        // Shelf-packs the textures into this one (halving them until they fit in maxSize) and returns their UV rects.
        public Rect[] PackTextures(Texture2D[] textures, int padding, int maximumAtlasSize, bool makeNoLongerReadable = false)
        {
            for (float scale = 1f; ; scale *= 0.5f)
            {
                for (int size = 32; size <= maximumAtlasSize; size *= 2)
                {
                    RectInt[] places = Shelf(textures, padding, size, scale);
                    if (places != null)
                    {
                        Blit(textures, places, size);
                        Rect[] uvs = new Rect[places.Length];
                        for (int i = 0; i < places.Length; i++)
                            uvs[i] = new Rect((float)places[i].x / size, (float)places[i].y / size, (float)places[i].w / size, (float)places[i].h / size);
                        return uvs;
                    }
                }
            }
        }

        struct RectInt { public int x, y, w, h; }

        static RectInt[] Shelf(Texture2D[] textures, int padding, int size, float scale)
        {
            int[] order = new int[textures.Length];
            for (int i = 0; i < order.Length; i++) order[i] = i;
            Array.Sort(order, (a, b) => textures[b].height.CompareTo(textures[a].height));
            RectInt[] places = new RectInt[textures.Length];
            int x = 0, y = 0, shelf = 0;
            foreach (int i in order)
            {
                int w = Math.Max(1, (int)(textures[i].width * scale)), h = Math.Max(1, (int)(textures[i].height * scale));
                if (x + w > size)
                {
                    x = 0;
                    y += shelf + padding;
                    shelf = 0;
                }
                if (x + w > size || y + h > size) return null;
                places[i] = new RectInt { x = x, y = y, w = w, h = h };
                x += w + padding;
                shelf = Math.Max(shelf, h);
            }
            return places;
        }

        void Blit(Texture2D[] textures, RectInt[] places, int size)
        {
            Reinitialize(size, size);
            for (int i = 0; i < textures.Length; i++)
            {
                Texture2D src = textures[i];
                RectInt p = places[i];
                for (int y = 0; y < p.h; y++)
                    for (int x = 0; x < p.w; x++)
                        pixels[(p.y + y) * size + p.x + x] = src.pixels[(y * src.height / p.h) * src.width + x * src.width / p.w];
            }
        }
    }
}
