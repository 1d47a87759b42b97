using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using OpenTK.Graphics.OpenGL4;

namespace FPS2.Engine;

/// <summary>
/// Minimal dependency-free PNG/ICO writer. PNG image data is zlib-compressed.
/// </summary>
public static class Screenshot
{
    /// <summary>
    /// glReadPixels returns rows bottom-first, so rows are walked from height-1 down to produce the
    /// top-first order PNG expects. Each output row is 1 filter byte plus 3 bytes per pixel, e.g.
    /// width 640 gives 1921 bytes.
    /// </summary>
    public static void Capture(string path, int width, int height)
    {
        // Four bytes per pixel keeps every row a multiple of 4, so the default pack alignment adds
        // no padding.
        byte[] raw = new byte[width * height * 4];
        GL.ReadPixels(0, 0, width, height, PixelFormat.Rgba, PixelType.UnsignedByte, raw);

        // Flip vertically and drop alpha into an RGB PNG.
        byte[] img = new byte[height * (1 + width * 3)];
        int o = 0;
        for (int y = height - 1; y >= 0; y--)
        {
            img[o++] = 0; // filter type
            int row = y * width * 4;
            for (int x = 0; x < width; x++)
            {
                img[o++] = raw[row + x * 4 + 0];
                img[o++] = raw[row + x * 4 + 1];
                img[o++] = raw[row + x * 4 + 2];
            }
        }
        File.WriteAllBytes(path, EncodePng(width, height, img));
    }

    /// <summary>Writes an RGB (no alpha) PNG from a top-row-first byte array.</summary>
    public static void WritePng(string path, int width, int height, byte[] rgb)
    {
        // rgb must hold at least width*height*3 bytes, top row first, or Array.Copy throws. Each
        // row gets filter byte 0 (None).
        byte[] img = new byte[height * (1 + width * 3)];
        int o = 0;
        for (int y = 0; y < height; y++)
        {
            img[o++] = 0;
            Array.Copy(rgb, y * width * 3, img, o, width * 3);
            o += width * 3;
        }
        File.WriteAllBytes(path, EncodePng(width, height, img));
    }

    /// <summary>Writes an ICO containing a single PNG image of the given size.</summary>
    public static void WriteIco(string path, int size, byte[] rgb)
    {
        // Build the PNG for the icon body (top-row-first).
        byte[] img = new byte[size * (1 + size * 3)];
        // rgb must hold size*size*3 bytes, top row first.
        int o = 0;
        for (int y = 0; y < size; y++)
        {
            img[o++] = 0;
            Array.Copy(rgb, y * size * 3, img, o, size * 3);
            o += size * 3;
        }
        byte[] png = EncodePng(size, size, img);

        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);
        // ICONDIR
        bw.Write((short)0);        // reserved
        bw.Write((short)1);        // type 1 = icon
        bw.Write((short)1);        // image count
        // ICONDIRENTRY (width/height 0 means 256)
        bw.Write((byte)(size >= 256 ? 0 : size));
        bw.Write((byte)(size >= 256 ? 0 : size));
        bw.Write((byte)0);         // no palette
        bw.Write((byte)0);         // reserved
        bw.Write((short)1);        // planes
        bw.Write((short)32);       // bits per pixel
        bw.Write(png.Length);      // data size
        bw.Write(22);              // data offset (header 6 + entry 16)
        bw.Write(png);
        File.WriteAllBytes(path, ms.ToArray());
    }

    /// <summary>
    /// raw must already carry one filter byte at the start of every row. All pixel data goes into a
    /// single IDAT chunk.
    /// </summary>
    private static byte[] EncodePng(int width, int height, byte[] raw)
    {
        using var s = new MemoryStream();
        // Signature
        s.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });

        // IHDR: 8 bits/channel, color type 2 (truecolor)
        byte[] ihdr = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(0), width);
        BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), height);
        // Bytes 10-12: deflate compression, standard filter method, no interlacing.
        ihdr[8] = 8; ihdr[9] = 2; ihdr[10] = 0; ihdr[11] = 0; ihdr[12] = 0;
        WriteChunk(s, "IHDR", ihdr);

        // IDAT: compress the raw bytes with zlib wrapper.
        using var zms = new MemoryStream();
        // The zlib stream must be disposed before zms.ToArray() so the final block and checksum
        // are flushed. leaveOpen keeps zms readable afterwards.
        using (var z = new ZLibStream(zms, CompressionLevel.Fastest, leaveOpen: true))
            z.Write(raw, 0, raw.Length);
        WriteChunk(s, "IDAT", zms.ToArray());

        WriteChunk(s, "IEND", Array.Empty<byte>());
        return s.ToArray();
    }

    private static void WriteChunk(Stream s, string type, byte[] data)
    {
        Span<byte> len = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(len, data.Length);
        s.Write(len);
        var typeBytes = Encoding.ASCII.GetBytes(type);
        s.Write(typeBytes);
        s.Write(data);
        // As PNG requires, the CRC covers the chunk type and data but not the length field.
        uint crc = Crc32(typeBytes, data);
        Span<byte> c = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(c, crc);
        s.Write(c);
    }

    /// <summary>
    /// Reflected CRC-32 with polynomial 0xEDB88320, starting from and finally XORed with all ones,
    /// as PNG uses.
    /// </summary>
    private static uint Crc32(byte[] a, byte[] b)
    {
        uint crc = 0xFFFFFFFFu;
        foreach (var chunk in new[] { a, b })
            foreach (var x in chunk)
            {
                crc ^= x;
                for (int i = 0; i < 8; i++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
        return crc ^ 0xFFFFFFFFu;
    }
}
