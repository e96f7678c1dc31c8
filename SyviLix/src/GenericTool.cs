/*
 * Turns text into a Base64 string made of a four-byte length of its UTF-8 bytes followed by their
 * GZip stream, and turns such a string back into text. Decompress reads the prefix that Compress
 * writes to cap how many bytes it takes from the GZip stream, so both methods must keep the same
 * layout.
 */
using System;
using System.Text;
using System.IO.Compression;
using System.IO;

namespace SyviLix
{
    public static class GenericTool
    {
        /// <summary>
        /// Compresses the given text with GZip and returns it as Base64,
        /// prefixed with the four-byte length of the uncompressed UTF-8 bytes.
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static string Compress(string text)
        {
            byte[] compressedByteArray = null;

            byte[] rawBytes = Encoding.UTF8.GetBytes(text);

            MemoryStream ms = new MemoryStream();

            // Passing true leaves ms open after the GZip stream is disposed, and disposing it
            // writes the final GZip block, so ms is read only after this block ends.
            using (GZipStream zipStream = new GZipStream(ms, CompressionMode.Compress, true))
            {
                zipStream.Write(rawBytes, 0, rawBytes.Length);
            }
            ms.Position = 0;

            byte[] compressedBytes = new byte[ms.Length];
            ms.Read(compressedBytes, 0, compressedBytes.Length);

            compressedByteArray = new byte[compressedBytes.Length + 4];
            Buffer.BlockCopy(compressedBytes, 0, compressedByteArray, 4, compressedBytes.Length);
            // The prefix is the uncompressed byte count, not the compressed one: "héllo" is 6
            // UTF-8 bytes, so the prefix holds 6.
            Buffer.BlockCopy(BitConverter.GetBytes(rawBytes.Length), 0, compressedByteArray, 0, 4);
            return Convert.ToBase64String(compressedByteArray);
        }

        /// <summary>
        /// Decompresses the text compressed by Compress.
        /// </summary>
        /// <param name="compressedText"></param>
        /// <returns></returns>
        public static string Decompress(string compressedText)
        {
            byte[] compressedByteArray = Convert.FromBase64String(compressedText);
            using (MemoryStream inStream = new MemoryStream())
            {
                byte[] inBytes = null;
                int originalLength = BitConverter.ToInt32(compressedByteArray, 0);
                if (originalLength < 0) throw new InvalidDataException("Compressed text has an invalid length prefix");
                inStream.Write(compressedByteArray, 4, compressedByteArray.Length - 4);
                inStream.Position = 0;
                using (MemoryStream outStream = new MemoryStream())
                {
                    using (GZipStream zipStream = new GZipStream(inStream, CompressionMode.Decompress))
                    {
                        byte[] buffer = new byte[4096];
                        int remaining = originalLength;
                        int read;
                        // Reading stops at the prefix count or at the end of the GZip stream, so a
                        // prefix of 0 gives an empty string and an oversized prefix gives only the
                        // data present.
                        while (remaining > 0 && (read = zipStream.Read(buffer, 0, Math.Min(buffer.Length, remaining))) > 0)
                        {
                            outStream.Write(buffer, 0, read);
                            remaining -= read;
                        }
                    }
                    inBytes = outStream.ToArray();
                }
                return Encoding.UTF8.GetString(inBytes);
            }
        }
    }
}
