/*
 * Converts strings to Deflate-compressed UTF-8 bytes and back. ToByte and ToString are inverse
 * pairs built on Compress and Decompress, with no header or length prefix added to the raw Deflate
 * data.
 */
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Resto.Front.Api.LanleRa.Service
{
    internal static class ByteCompress
    {
        internal static byte[] ToByte(string data)
        {
            return Compress(Encoding.UTF8.GetBytes(data));
        }

        internal static string ToString(byte[] compressBytes)
        {
            // A null array gives an empty string instead of reaching Decompress, where
            // MemoryStream would throw.
            if (compressBytes == null)
            {
                return string.Empty;
            }

            var bytes = Decompress(compressBytes);
            return Encoding.UTF8.GetString(bytes);
        }

        internal static byte[] Decompress(byte[] data)
        {
            var compressStream = new MemoryStream(data);
            var decompressStream = new MemoryStream();
            // Disposing the decompressor also closes compressStream; decompressStream is left
            // open, so ToArray reads the whole output.
            using (var decompressor = new DeflateStream(compressStream, CompressionMode.Decompress))
            {
                decompressor.CopyTo(decompressStream);
            }

            return decompressStream.ToArray();
        }

        internal static byte[] Compress(byte[] data)
        {
            var compressStream = new MemoryStream();
            // The compressor must be disposed before ToArray, because Deflate writes its final
            // block on dispose; ToArray still works after the MemoryStream is closed.
            using (var compressor = new DeflateStream(compressStream, CompressionLevel.Optimal))
            {
                compressor.Write(data, 0, data.Length);
            }

            return compressStream.ToArray();
        }
    }
}
