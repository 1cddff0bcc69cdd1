// Stand-in for the Unity engine (a host program that isn't rebuilt here): textures that keep
// their pixels, and PNG encoding, with only the members that the plug-in and the other stand-ins
// use.
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGBA32 = 4 }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private static Texture2D _black;
        /// <summary>Row 0 is the bottom row, as in Unity.</summary>
        internal readonly Color32[] Pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height, format, mipChain, false) { }

        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
            Pixels = new Color32[width * height];
        }

        public static Texture2D blackTexture
        {
            get
            {
                if (_black == null)
                {
                    _black = new Texture2D(4, 4);
                    for (var i = 0; i < _black.Pixels.Length; i++) _black.Pixels[i] = new Color32(0, 0, 0, 255);
                }
                return _black;
            }
        }

        public void SetPixel(int x, int y, Color color) => Pixels[y * width + x] = color;
        public Color32 GetPixel32(int x, int y) => Pixels[y * width + x];
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, Pixels, Pixels.Length);

        /// <summary>RGBA32 bytes, four a pixel, bottom row first.</summary>
        public void SetPixelData(byte[] data, int mipLevel)
        {
            for (var i = 0; i < Pixels.Length; i++)
                Pixels[i] = new Color32(data[4 * i], data[4 * i + 1], data[4 * i + 2], data[4 * i + 3]);
        }

        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public static class ImageConversion
    {
        /// <summary>An 8-bit RGBA PNG, top row first.</summary>
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            var raw = new MemoryStream();
            for (var y = tex.height - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (var x = 0; x < tex.width; x++)
                {
                    var c = tex.Pixels[y * tex.width + x];
                    raw.Write(new[] { c.r, c.g, c.b, c.a });
                }
            }
            var packed = new MemoryStream();
            using (var z = new ZLibStream(packed, CompressionLevel.Fastest, true)) raw.WriteTo(z);

            var png = new MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
            var header = new byte[13];
            BigEndian(header, 0, tex.width);
            BigEndian(header, 4, tex.height);
            header[8] = 8;
            header[9] = 6;
            Chunk(png, "IHDR", header);
            Chunk(png, "IDAT", packed.ToArray());
            Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        private static void Chunk(Stream png, string type, byte[] data)
        {
            var length = new byte[4];
            BigEndian(length, 0, data.Length);
            png.Write(length);
            var body = new byte[4 + data.Length];
            Encoding.ASCII.GetBytes(type).CopyTo(body, 0);
            data.CopyTo(body, 4);
            png.Write(body);
            var crc = new byte[4];
            BigEndian(crc, 0, (int)Crc(body));
            png.Write(crc);
        }

        private static uint Crc(byte[] data)
        {
            var crc = 0xFFFFFFFFu;
            foreach (var b in data)
            {
                crc ^= b;
                for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
            }
            return ~crc;
        }

        private static void BigEndian(byte[] into, int at, int value)
        {
            into[at] = (byte)(value >> 24);
            into[at + 1] = (byte)(value >> 16);
            into[at + 2] = (byte)(value >> 8);
            into[at + 3] = (byte)value;
        }
    }
}
