/*
 * Encodes an RGB byte buffer as an 8-bit truecolour PNG without row filtering. EncodeRgb writes
 * the signature, then IHDR, a single IDAT holding a zlib stream, and IEND; each chunk has a length
 * prefix and a CRC-32. Zlib builds the zlib wrapper by hand around .NET's raw Deflate output. It
 * prefixes every row with filter byte 0 and computes Adler-32 over the same uncompressed bytes.
 * WriteRgb only saves that result to a file.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace ConfigurableBiomeGeneration.Core
{

  public static class PngWriter
  {
    /// <summary>
    /// Built once, when the type is first used.
    /// </summary>
    private static readonly uint[] CrcTable = BuildCrcTable();

    public static void WriteRgb(string path, int width, int height, byte[] rgb) =>
      File.WriteAllBytes(path, EncodeRgb(width, height, rgb));

    public static byte[] EncodeRgb(int width, int height, byte[] rgb)
    {
      // Pixels run row by row from the top, three bytes R, G, B each; a 4×2 image needs exactly 24
      // bytes.
      if (rgb.Length != width * height * 3)
        throw new ArgumentException(string.Format("expected {0} bytes, got {1}", width * height * 3, rgb.Length));
      using (var ms = new MemoryStream())
      {
        ms.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
        var header = new byte[13];
        WriteBigEndian(header, 0, (uint)width);
        WriteBigEndian(header, 4, (uint)height);
        // Bit depth 8 and colour type 2, truecolour; the last three header bytes stay 0 for
        // default compression, no filter method and no interlace.
        header[8] = 8;
        header[9] = 2;
        WriteChunk(ms, "IHDR", header);
        WriteChunk(ms, "IDAT", Zlib(width, height, rgb));
        WriteChunk(ms, "IEND", new byte[0]);
        return ms.ToArray();
      }
    }

    private static byte[] Zlib(int width, int height, byte[] rgb)
    {
      var stride = width * 3;
      uint a = 1, b = 0;
      using (var ms = new MemoryStream())
      {
        // Zlib header for a deflate stream, needed because DeflateStream writes raw deflate with
        // no header or trailer.
        ms.WriteByte(0x78);
        ms.WriteByte(0x9C);
        // leaveOpen lets the Adler-32 trailer be appended after disposing the deflater has flushed
        // its last block.
        using (var deflate = new DeflateStream(ms, CompressionMode.Compress, leaveOpen: true))
        {
          var zero = new byte[1];
          for (var row = 0; row < height; row++)
          {
            deflate.Write(zero, 0, 1);
            // The filter byte is part of the uncompressed data, so the checksum must include it.
            Adler(ref a, ref b, 0);
            deflate.Write(rgb, row * stride, stride);
            for (var i = row * stride; i < (row + 1) * stride; i++) Adler(ref a, ref b, rgb[i]);
          }
        }
        var check = new byte[4];
        // Adler-32 puts b in the high 16 bits and a in the low 16 bits, written big-endian.
        WriteBigEndian(check, 0, (b << 16) | a);
        ms.Write(check, 0, 4);
        return ms.ToArray();
      }
    }

    private static void Adler(ref uint a, ref uint b, byte value)
    {
      // 65521 is the largest prime below 65536; taking the modulus every byte keeps both sums from
      // overflowing.
      a = (a + value) % 65521;
      b = (b + a) % 65521;
    }

    private static void WriteChunk(Stream s, string type, byte[] data)
    {
      var length = new byte[4];
      WriteBigEndian(length, 0, (uint)data.Length);
      s.Write(length, 0, 4);
      var name = Encoding.ASCII.GetBytes(type);
      s.Write(name, 0, 4);
      s.Write(data, 0, data.Length);
      // The CRC covers the chunk type and data but not the length field.
      var crc = 0xFFFFFFFFu;
      crc = Crc(crc, name);
      crc = Crc(crc, data);
      var tail = new byte[4];
      WriteBigEndian(tail, 0, crc ^ 0xFFFFFFFFu);
      s.Write(tail, 0, 4);
    }

    private static uint Crc(uint crc, byte[] data)
    {
      foreach (var b in data) crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
      return crc;
    }

    private static uint[] BuildCrcTable()
    {
      var table = new uint[256];
      for (uint n = 0; n < 256; n++)
      {
        var c = n;
        // Reflected CRC-32 polynomial, processing the low bit first.
        for (var k = 0; k < 8; k++) c = (c & 1u) != 0 ? (0xEDB88320u ^ (c >> 1)) : (c >> 1);
        table[n] = c;
      }
      return table;
    }

    private static void WriteBigEndian(byte[] buffer, int offset, uint value)
    {
      buffer[offset]     = (byte)(value >> 24);
      buffer[offset + 1] = (byte)(value >> 16);
      buffer[offset + 2] = (byte)(value >> 8);
      buffer[offset + 3] = (byte)value;
    }
  }
}
