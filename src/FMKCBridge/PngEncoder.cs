using System.IO;
using System.IO.Compression;
using System.Text;

namespace FMKCBridge;

/// <summary>
/// A bare-bones PNG encoder: builds a minimal PNG file from RGBA pixels.
/// </summary>
internal static class PngEncoder
{
    private static readonly uint[] CrcTable = BuildCrcTable();

    /// <summary>A PNG file's bytes for width × height RGBA pixels (4 bytes a pixel, top row first).</summary>
    public static byte[] Encode(int width, int height, byte[] rgba)
    {
        using var output = new MemoryStream();
        output.Write([137, 80, 78, 71, 13, 10, 26, 10]); // signature

        var header = new byte[13];
        WriteInt(header, 0, width); WriteInt(header, 4, height);
        header[8] = 8; // bit depth
        header[9] = 6; // colour type: RGBA
        Chunk(output, "IHDR", header);

        using (var raw = new MemoryStream())
        {
            // The zlib stream is disposed before raw is read, so its final block and checksum are
            // already flushed into raw. leaveOpen keeps raw usable after that.
            using (var zlib = new ZLibStream(raw, CompressionLevel.Fastest, leaveOpen: true))
            {
                int stride = width * 4;
                for (int row = 0; row < height; row++)
                {
                    // Every scanline needs a leading filter-type byte. A 0 keeps the pixels as
                    // they are, so each row is 1 + width×4 bytes.
                    zlib.WriteByte(0); // no filter
                    // rgba must hold at least width×height×4 bytes, or Write throws for the short
                    // row.
                    zlib.Write(rgba, row * stride, stride);
                }
            }
            Chunk(output, "IDAT", raw.ToArray());
        }

        Chunk(output, "IEND", []);
        return output.ToArray();
    }

    static void Chunk(Stream output, string type, byte[] data)
    {
        var length = new byte[4]; WriteInt(length, 0, data.Length);
        output.Write(length);
        var typeBytes = Encoding.ASCII.GetBytes(type);
        output.Write(typeBytes);
        output.Write(data);
        // The CRC runs over the type bytes and then the data, never over the length, starting from
        // all ones and inverted at the end as PNG requires.
        uint crc = ~Crc(Crc(0xFFFFFFFFu, typeBytes), data);
        var crcBytes = new byte[4]; WriteInt(crcBytes, 0, (int)crc);
        output.Write(crcBytes);
    }

    /// <summary>
    /// Values are written big-endian, as PNG requires. Casting the CRC to int keeps its bits
    /// unchanged.
    /// </summary>
    static void WriteInt(byte[] bytes, int at, int value)
    {
        bytes[at] = (byte)(value >> 24); bytes[at + 1] = (byte)(value >> 16);
        bytes[at + 2] = (byte)(value >> 8); bytes[at + 3] = (byte)value;
    }

    // CRCs over every chunk (the standard polynomial, reversed form 0xEDB88320).
    static uint Crc(uint crc, byte[] data)
    {
        foreach (byte b in data) crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc;
    }

    static uint[] BuildCrcTable()
    {
        var table = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            uint c = n;
            // This builds the table for the reflected CRC-32: each entry is n run through eight
            // shift-and-xor steps with 0xEDB88320.
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            table[n] = c;
        }
        return table;
    }
}
