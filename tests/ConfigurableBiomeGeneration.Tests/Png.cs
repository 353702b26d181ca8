/*
 * Reads an 8-bit RGB PNG without row filters (what the previews write) back into its pixels.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace ConfigurableBiomeGeneration.Tests
{
    internal static class Png
    {
        /// <summary>
        /// Each decompressed row is one filter byte followed by width * 3 colour bytes. For width
        /// 256 that is a 769-byte stride.
        /// </summary>
        public static byte[] Read(byte[] file, out int width, out int height)
        {
            Assert8(file);
            // Width and height sit at bytes 16 and 20: the 8-byte signature, then IHDR's 4-byte
            // length and 4-byte type.
            width = BigEndian(file, 16);
            height = BigEndian(file, 20);
            var idat = new MemoryStream();
            // Walks the chunks and joins every IDAT payload. Each chunk is length (4), type (4),
            // data and CRC (4), hence the 12 + length step.
            for (int at = 8; at < file.Length;)
            {
                int length = BigEndian(file, at);
                string type = System.Text.Encoding.ASCII.GetString(file, at + 4, 4);
                if (type == "IDAT") idat.Write(file, at + 8, length);
                at += 12 + length;
            }
            idat.Position = 0;
            var raw = new MemoryStream();
            // The joined IDAT data is one zlib stream, which ZLibStream inflates into the raw
            // rows.
            using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.CopyTo(raw);
            byte[] rows = raw.ToArray();
            var rgb = new byte[width * height * 3];
            for (int y = 0; y < height; y++)
            {
                // Only filter type 0 is handled, in which the bytes are copied as they are. Any
                // other filter is rejected.
                if (rows[y * (width * 3 + 1)] != 0) throw new InvalidDataException("row filter");
                Array.Copy(rows, y * (width * 3 + 1) + 1, rgb, y * width * 3, width * 3);
            }
            return rgb;
        }

        private static void Assert8(byte[] f)
        {
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            for (int i = 0; i < 8; i++)
                if (f[i] != signature[i]) throw new InvalidDataException("not a PNG");
        }

        /// <summary>
        /// Reads four bytes, most significant first, as a signed int.
        /// </summary>
        private static int BigEndian(byte[] b, int at) => b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3];
    }
}
