/*
 * Converts text to and from Base64 zlib-framed deflate data. Compress writes the two-byte Header,
 * the deflated UTF-8 bytes and a four-byte Adler-32 checksum. Decompress checks the header, skips
 * it and inflates the rest back to UTF-8 text.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace LormeMex.Core.Compression
{
    public static class ZlibBase64
    {
        private const byte DeflateMethod = 0x08;
        private const int HeaderLength = 2;
        private const uint Adler32Modulus = 65_521;
        private static readonly byte[] Header = { 0x78, 0x9C };

        public static string Compress(string text)
        {
            var source = Encoding.UTF8.GetBytes(text);
            using (var output = new MemoryStream())
            {
                output.Write(Header, 0, Header.Length);
                // leaveOpen keeps output usable after this block. Disposing the deflate stream
                // flushes its final block, and that must happen before the checksum is appended.
                using (var deflate = new DeflateStream(output, CompressionLevel.Optimal, leaveOpen: true))
                {
                    deflate.Write(source, 0, source.Length);
                }
                var checksum = Adler32(source);
                // The checksum is written most significant byte first.
                output.WriteByte((byte)(checksum >> 24));
                output.WriteByte((byte)(checksum >> 16));
                output.WriteByte((byte)(checksum >> 8));
                output.WriteByte((byte)checksum);
                return Convert.ToBase64String(output.ToArray());
            }
        }

        public static string Decompress(string base64)
        {
            var input = Convert.FromBase64String(base64);
            // Rejects input shorter than the header. It also rejects a first byte whose low four
            // bits are not DeflateMethod, and a header whose two bytes, read as a big-endian
            // 16-bit number, are not a multiple of 31.
            if (input.Length < HeaderLength || (input[0] & 0x0F) != DeflateMethod
                || ((input[0] << 8) | input[1]) % 31 != 0)
            {
                throw new InvalidDataException("Data is not a zlib stream.");
            }
            using (var source = new MemoryStream(input, HeaderLength, input.Length - HeaderLength))
            using (var deflate = new DeflateStream(source, CompressionMode.Decompress))
            using (var reader = new StreamReader(deflate, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        private static uint Adler32(byte[] data)
        {
            // Example: for the single byte 97, s1 becomes 98 and s2 becomes 98, giving (98 << 16)
            // | 98 = 6422626.
            uint s1 = 1, s2 = 0;
            foreach (var value in data)
            {
                s1 = (s1 + value) % Adler32Modulus;
                s2 = (s2 + s1) % Adler32Modulus;
            }
            return (s2 << 16) | s1;
        }
    }
}
