// Part of the UnityEngine stand-in (Unity engine, not available here): the PNG reader/writer behind
// Texture2D.LoadImage / EncodeToPNG, and the JPEG size reader.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    static class PngCodec
    {
        static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        static uint[] crcTable;

        static int ReadInt(byte[] d, int at) { return d[at] << 24 | d[at + 1] << 16 | d[at + 2] << 8 | d[at + 3]; }

        public static bool TryDecode(byte[] data, out int width, out int height, out Color32[] pixels)
        {
            width = height = 0;
            pixels = null;
            if (data == null || data.Length < 33) return false;
            for (int i = 0; i < 8; i++) if (data[i] != Signature[i]) return false;
            int bitDepth = 0, colorType = 0, interlace = 0;
            byte[] palette = null, paletteAlpha = null;
            MemoryStream idat = new MemoryStream();
            for (int at = 8; at + 8 <= data.Length;)
            {
                int len = ReadInt(data, at);
                string type = System.Text.Encoding.ASCII.GetString(data, at + 4, 4);
                int body = at + 8;
                if (len < 0 || body + len > data.Length) return false;
                if (type == "IHDR")
                {
                    width = ReadInt(data, body);
                    height = ReadInt(data, body + 4);
                    bitDepth = data[body + 8];
                    colorType = data[body + 9];
                    interlace = data[body + 12];
                }
                else if (type == "PLTE") palette = data.AsSpan(body, len).ToArray();
                else if (type == "tRNS") paletteAlpha = data.AsSpan(body, len).ToArray();
                else if (type == "IDAT") idat.Write(data, body, len);
                else if (type == "IEND") break;
                at = body + len + 4;
            }
            int channels = colorType == 0 || colorType == 3 ? 1 : colorType == 2 ? 3 : colorType == 4 ? 2 : colorType == 6 ? 4 : 0;
            if (width <= 0 || height <= 0 || channels == 0 || (colorType == 3 && palette == null)) return false;

            byte[] raw;
            try
            {
                idat.Position = 0;
                using (ZLibStream z = new ZLibStream(idat, CompressionMode.Decompress))
                using (MemoryStream o = new MemoryStream())
                {
                    z.CopyTo(o);
                    raw = o.ToArray();
                }
            }
            catch (InvalidDataException)
            {
                return false;
            }

            pixels = new Color32[width * height];
            int bitsPerPixel = channels * bitDepth, bpp = Math.Max(1, bitsPerPixel / 8), pos = 0;
            int[][] passes = interlace == 1
                ? new[] { new[] { 0, 0, 8, 8 }, new[] { 4, 0, 8, 8 }, new[] { 0, 4, 4, 8 }, new[] { 2, 0, 4, 4 }, new[] { 0, 2, 2, 4 }, new[] { 1, 0, 2, 2 }, new[] { 0, 1, 1, 2 } }
                : new[] { new[] { 0, 0, 1, 1 } };
            foreach (int[] p in passes)
            {
                int pw = (width - p[0] + p[2] - 1) / p[2], ph = (height - p[1] + p[3] - 1) / p[3];
                if (pw <= 0 || ph <= 0) continue;
                int stride = (pw * bitsPerPixel + 7) / 8;
                byte[] prev = new byte[stride], row = new byte[stride];
                for (int y = 0; y < ph; y++)
                {
                    if (pos + 1 + stride > raw.Length) return false;
                    int filter = raw[pos];
                    Array.Copy(raw, pos + 1, row, 0, stride);
                    pos += 1 + stride;
                    Unfilter(filter, row, prev, bpp);
                    for (int x = 0; x < pw; x++)
                        pixels[(height - 1 - (p[1] + y * p[3])) * width + p[0] + x * p[2]] = ReadPixel(row, x, colorType, bitDepth, channels, palette, paletteAlpha);
                    byte[] t = prev; prev = row; row = t;
                }
            }
            return true;
        }

        static void Unfilter(int filter, byte[] row, byte[] prev, int bpp)
        {
            for (int i = 0; i < row.Length; i++)
            {
                int a = i >= bpp ? row[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                int add = filter == 1 ? a : filter == 2 ? b : filter == 3 ? (a + b) / 2 : filter == 4 ? Paeth(a, b, c) : 0;
                row[i] = (byte)(row[i] + add);
            }
        }

        static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }

        static Color32 ReadPixel(byte[] row, int x, int colorType, int depth, int channels, byte[] palette, byte[] paletteAlpha)
        {
            int[] s = new int[channels];
            for (int ch = 0; ch < channels; ch++)
            {
                if (depth == 8) s[ch] = row[x * channels + ch];
                else if (depth == 16) s[ch] = row[(x * channels + ch) * 2];
                else
                {
                    int bit = x * depth, v = (row[bit / 8] >> (8 - depth - bit % 8)) & ((1 << depth) - 1);
                    s[ch] = colorType == 3 ? v : v * 255 / ((1 << depth) - 1);
                }
            }
            switch (colorType)
            {
                case 0: return new Color32((byte)s[0], (byte)s[0], (byte)s[0], 255);
                case 2: return new Color32((byte)s[0], (byte)s[1], (byte)s[2], 255);
                case 3:
                    int i = s[0] * 3;
                    byte alpha = paletteAlpha != null && s[0] < paletteAlpha.Length ? paletteAlpha[s[0]] : (byte)255;
                    return i + 2 < palette.Length ? new Color32(palette[i], palette[i + 1], palette[i + 2], alpha) : new Color32(0, 0, 0, 255);
                case 4: return new Color32((byte)s[0], (byte)s[0], (byte)s[0], (byte)s[1]);
                default: return new Color32((byte)s[0], (byte)s[1], (byte)s[2], (byte)s[3]);
            }
        }

        public static byte[] Encode(int width, int height, Color32[] pixels)
        {
            MemoryStream raw = new MemoryStream();
            using (ZLibStream z = new ZLibStream(raw, CompressionLevel.Optimal, true))
            {
                byte[] row = new byte[1 + width * 4];
                for (int y = height - 1; y >= 0; y--)
                {
                    for (int x = 0; x < width; x++)
                    {
                        Color32 c = pixels[y * width + x];
                        row[1 + x * 4] = c.r;
                        row[2 + x * 4] = c.g;
                        row[3 + x * 4] = c.b;
                        row[4 + x * 4] = c.a;
                    }
                    z.Write(row, 0, row.Length);
                }
            }
            MemoryStream png = new MemoryStream();
            png.Write(Signature, 0, 8);
            byte[] header = new byte[13];
            WriteInt(header, 0, width);
            WriteInt(header, 4, height);
            header[8] = 8;
            header[9] = 6;
            WriteChunk(png, "IHDR", header);
            WriteChunk(png, "IDAT", raw.ToArray());
            WriteChunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static void WriteInt(byte[] d, int at, int v)
        {
            d[at] = (byte)(v >> 24);
            d[at + 1] = (byte)(v >> 16);
            d[at + 2] = (byte)(v >> 8);
            d[at + 3] = (byte)v;
        }

        static void WriteChunk(Stream s, string type, byte[] body)
        {
            byte[] head = new byte[8];
            WriteInt(head, 0, body.Length);
            System.Text.Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
            s.Write(head, 0, 8);
            s.Write(body, 0, body.Length);
            uint crc = Crc(0xFFFFFFFFu, head, 4, 4);
            crc = Crc(crc, body, 0, body.Length) ^ 0xFFFFFFFFu;
            byte[] tail = new byte[4];
            WriteInt(tail, 0, (int)crc);
            s.Write(tail, 0, 4);
        }

        static uint Crc(uint crc, byte[] d, int at, int len)
        {
            if (crcTable == null)
            {
                uint[] t = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    t[n] = c;
                }
                crcTable = t;
            }
            for (int i = at; i < at + len; i++) crc = crcTable[(crc ^ d[i]) & 0xFF] ^ (crc >> 8);
            return crc;
        }

        // Reads the size from a JPEG's start-of-frame marker.
        public static bool TryReadJpegSize(byte[] data, out int width, out int height)
        {
            // This reader never decodes a JPEG's pixels, whereas Unity's Texture2D.LoadImage
            // decodes JPEG pixels as well.
            width = height = 0;
            if (data == null || data.Length < 4 || data[0] != 0xFF || data[1] != 0xD8) return false;
            for (int at = 2; at + 9 < data.Length;)
            {
                if (data[at] != 0xFF) return false;
                int marker = data[at + 1];
                int len = data[at + 2] << 8 | data[at + 3];
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                {
                    height = data[at + 5] << 8 | data[at + 6];
                    width = data[at + 7] << 8 | data[at + 8];
                    return width > 0 && height > 0;
                }
                at += 2 + len;
            }
            return false;
        }
    }
}
