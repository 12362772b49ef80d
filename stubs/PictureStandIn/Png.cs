// Stand-in for a ComfyUI server and for stable-diffusion.cpp's sd-server: no picture renderer can
// be had here, so this draws a plain PNG from the prompt and seed.

using System.IO.Compression;
using System.Text;

namespace PictureStandIn;

/// <summary>Draws a plain picture from a prompt and seed and encodes it as an 8-bit RGB PNG.</summary>
public static class Png
{
    static readonly uint[] CrcTable = BuildCrcTable();

    /// <summary>
    /// A background colour hashed from the prompt and a filled circle or band whose colour and
    /// position come from the seed.
    /// </summary>
    public static byte[] Draw(string prompt, long seed, int width, int height)
    {
        uint hash = 2166136261;
        foreach (var b in Encoding.UTF8.GetBytes(prompt)) hash = (hash ^ b) * 16777619;
        var bg = new[] { (byte)hash, (byte)(hash >> 8), (byte)(hash >> 16) };

        var rng = new Random(unchecked((int)(seed ^ (seed >> 32))));
        var fg = new[] { (byte)rng.Next(256), (byte)rng.Next(256), (byte)rng.Next(256) };
        var circle = rng.Next(2) == 0;
        int cx = rng.Next(width), cy = rng.Next(height);
        int r = Math.Max(4, rng.Next(Math.Min(width, height) / 6, Math.Min(width, height) / 2 + 1));

        var stride = width * 3 + 1;
        var raw = new byte[stride * height];
        for (var y = 0; y < height; y++)
        {
            // Each row starts with filter type 0 (none), already zero.
            for (var x = 0; x < width; x++)
            {
                var inShape = circle
                    ? (long)(x - cx) * (x - cx) + (long)(y - cy) * (y - cy) <= (long)r * r
                    : Math.Abs(y - cy) <= r / 3;
                var c = inShape ? fg : bg;
                Array.Copy(c, 0, raw, y * stride + 1 + x * 3, 3);
            }
        }
        return Encode(width, height, raw);
    }

    /// <summary>Wraps filtered scanlines (filter byte plus RGB per row) in a PNG file.</summary>
    static byte[] Encode(int width, int height, byte[] raw)
    {
        using var png = new MemoryStream();
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);

        var ihdr = new byte[13];
        WriteBigEndian(ihdr, 0, (uint)width);
        WriteBigEndian(ihdr, 4, (uint)height);
        ihdr[8] = 8;  // bit depth
        ihdr[9] = 2;  // colour type: RGB
        Chunk(png, "IHDR", ihdr);

        using (var data = new MemoryStream())
        {
            using (var z = new ZLibStream(data, CompressionLevel.Fastest, leaveOpen: true)) z.Write(raw);
            Chunk(png, "IDAT", data.ToArray());
        }
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    static void Chunk(Stream s, string type, byte[] data)
    {
        var head = new byte[8];
        WriteBigEndian(head, 0, (uint)data.Length);
        Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
        s.Write(head);
        s.Write(data);

        var crc = 0xFFFFFFFFu;
        foreach (var b in head.AsSpan(4)) crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        foreach (var b in data) crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        var tail = new byte[4];
        WriteBigEndian(tail, 0, crc ^ 0xFFFFFFFFu);
        s.Write(tail);
    }

    static void WriteBigEndian(byte[] b, int at, uint v)
    {
        b[at] = (byte)(v >> 24);
        b[at + 1] = (byte)(v >> 16);
        b[at + 2] = (byte)(v >> 8);
        b[at + 3] = (byte)v;
    }

    static uint[] BuildCrcTable()
    {
        var t = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            var c = n;
            for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            t[n] = c;
        }
        return t;
    }
}
