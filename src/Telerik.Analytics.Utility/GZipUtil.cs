/*
 * Compresses a byte array into gzip format in memory.
 */
using System.IO;
using System.IO.Compression;

namespace Telerik.Analytics.Utility
{
    internal static class GZipUtil
    {
        public static byte[] Compress(byte[] data)
        {
            using (var output = new MemoryStream())
            {
                using (var gzip = new GZipStream(output, CompressionMode.Compress))
                {
                    gzip.Write(data, 0, data.Length);
                }
                // ToArray runs only after the gzip stream is disposed, which writes its last block
                // and trailer.
                return output.ToArray();
            }
        }
    }
}
