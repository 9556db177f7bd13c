/*
 * Converts strings to and from raw Deflate-compressed bytes. ToByte encodes the string as UTF-8
 * and then compresses it. ToString decompresses and then decodes UTF-8, so bytes from ToByte turn
 * back into the same string.
 */
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Resto.Front.Api.LanleRa.Services
{
    static class ByteCompress
    {
        /// <summary>
        /// Сжимает строку и возвращает массив байт.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <returns></returns>
        internal static byte[] ToByte (string data)
        {
            var bytes = Encoding.UTF8.GetBytes(data);

            return Compress(bytes);
        }
 
        /// <summary>
        /// Возвращает строку из массива сжимаемых байт.
        /// </summary>
        /// <param name="compressBytes">The compress bytes.</param>
        /// <returns></returns>
        internal static string ToString (byte[] compressBytes)
        {
            // A null array gives an empty string and never reaches the decompressor.
            if (compressBytes == null) return string.Empty;
            var decompressBytes = Decompress(compressBytes);
            return Encoding.UTF8.GetString(decompressBytes); 
        }
 
        internal static byte[] Decompress(byte[] data)
        {
            var compress = new MemoryStream(data);
            var decompress = new MemoryStream();
            using (DeflateStream deflateStream = new DeflateStream(compress, CompressionMode.Decompress))
            {
                // Disposing the DeflateStream also closes the input stream, but the output stream
                // stays open for ToArray.
                deflateStream.CopyTo(decompress);
            }
            
            return decompress.ToArray();
        }

        internal static byte[] Compress(byte[] data)
        {
            var compress = new MemoryStream();
            using (DeflateStream deflateStream = new DeflateStream(compress, CompressionLevel.Optimal))
            {
                deflateStream.Write(data,0, data.Length);
            }
            
            // The array is taken only after disposal, because the compressor writes its final
            // block on dispose. MemoryStream.ToArray still works on the closed stream.
            return compress.ToArray();
        }
    }
}
