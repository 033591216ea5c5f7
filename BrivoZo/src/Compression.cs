/*
 * Packs bytes with Deflate, either as in-memory buffers or as files with a small length header.
 * Compress and Decompress turn a byte array into a raw Deflate stream and back. CompressFile
 * writes the source length as an 8-byte Int64, then the compressed length as a 4-byte Int32, then
 * the Deflate or GZip data. DecompressFile reads that header in the same order to size its
 * buffers, so a file must be decompressed with the same CompressionType it was compressed with.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace BrivoZo
{
    public static class Compression
    {
        public static byte[] Compress(byte[] data)
        {
            var memoryStream = new MemoryStream();
            // ToArray is called only after the using block because disposing the DeflateStream
            // writes its final block; read earlier, the array would be incomplete.
            // MemoryStream.ToArray still works after the DeflateStream has closed the memory
            // stream.
            using (DeflateStream deflateStream = new DeflateStream(memoryStream, CompressionLevel.Optimal))
            {
                deflateStream.Write(data, 0, data.Length);
            }

            return memoryStream.ToArray();
        }

        public static byte[] Decompress(byte[] data)
        {
            var memoryStream = new MemoryStream(data);
            var outputStream = new MemoryStream();
            using (DeflateStream deflateStream = new DeflateStream(memoryStream, CompressionMode.Decompress))
            {
                // CopyTo keeps pulling decompressed blocks until the Deflate stream reports its
                // end, so the output size need not be known in advance.
                deflateStream.CopyTo(outputStream);
            }

            return outputStream.ToArray();
        }

        public static void CompressFile(string sourceFile, string destinationFile, CompressionType compressType)
        {
            if (string.IsNullOrWhiteSpace(sourceFile))
                throw new ArgumentNullException("sourceFile");

            if (string.IsNullOrWhiteSpace(destinationFile))
                throw new ArgumentNullException("destinationFile");

            // OpenOrCreate means a missing source is created empty rather than failing; an
            // existing destination is truncated first.
            using (FileStream sourceStream = new FileStream(sourceFile, FileMode.OpenOrCreate, FileAccess.Read, FileShare.None, 4096))
            {
                using (FileStream destStream = new FileStream(destinationFile, FileMode.Create, FileAccess.Write, FileShare.None, 4096))
                {
                    // The header lets DecompressFile size its buffers. For example, a 1,000-byte
                    // source that packs to 300 bytes gives a file of 8 + 4 + 300 = 312 bytes.
                    // BitConverter writes in the machine's byte order.
                    var sourceLength = sourceStream.Length;
                    byte[] bytes = BitConverter.GetBytes(sourceLength);
                    destStream.Write(bytes, 0, bytes.Length);

                    // The whole source is held in memory and passed to the compressor in one
                    // write.
                    var source = new byte[sourceLength];
                    sourceStream.Read(source, 0, source.Length);

                    MemoryStream memoryStream = new MemoryStream();
                    Stream zipStream;
                    if (compressType == CompressionType.Deflate)
                        zipStream = new DeflateStream(memoryStream, CompressionMode.Compress);
                    else
                        zipStream = new GZipStream(memoryStream, CompressionMode.Compress);
                    // Disposing zipStream before ToArray flushes the compressor's last block into
                    // memoryStream.
                    using (zipStream)
                    {
                        zipStream.Write(source, 0, source.Length);
                    }

                    var data = memoryStream.ToArray();

                    // The compressed length is written as an Int32, so it takes 4 bytes, against 8
                    // for the original length.
                    bytes = BitConverter.GetBytes(data.Length);
                    destStream.Write(bytes, 0, bytes.Length);

                    destStream.Write(data, 0, data.Length);
                }
            }
        }

        public static void DecompressFile(string sourceFile, string destinationFile, CompressionType compressionType)
        {
            if (string.IsNullOrWhiteSpace(sourceFile))
                throw new ArgumentNullException("sourceFile");

            if (string.IsNullOrWhiteSpace(destinationFile))
                throw new ArgumentNullException("destinationFile");

            using (FileStream sourceStream = new FileStream(sourceFile, FileMode.OpenOrCreate, FileAccess.Read, FileShare.None, 4096))
            {
                using (FileStream destStream = new FileStream(destinationFile, FileMode.Create, FileAccess.Write, FileShare.None, 4096))
                {
                    byte[] bytes = new byte[8];
                    sourceStream.Read(bytes, 0, bytes.Length);
                    // The header is read back in CompressFile's order: the Int64 original length
                    // first, then the Int32 compressed length.
                    var originalLength = BitConverter.ToInt64(bytes, 0);

                    bytes = new byte[4];
                    sourceStream.Read(bytes, 0, bytes.Length);
                    var compressedLength = BitConverter.ToInt32(bytes, 0);

                    var original = new byte[originalLength];
                    var compressed = new byte[compressedLength];

                    sourceStream.Read(compressed, 0, compressed.Length);
                    MemoryStream memoryStream = new MemoryStream(compressed);
                    Stream zipStream;
                    if (compressionType == CompressionType.Deflate)
                        zipStream = new DeflateStream(memoryStream, CompressionMode.Decompress);
                    else
                        zipStream = new GZipStream(memoryStream, CompressionMode.Decompress);
                    using (zipStream)
                    {
                        // Read repeatedly until original is full or the stream ends.
                        int read = 0, n;
                        // A single Read from a Deflate or GZip stream can return fewer bytes than
                        // asked for, hence the loop. If the data ends early, the rest of original
                        // stays zero.
                        while (read < original.Length && (n = zipStream.Read(original, read, original.Length - read)) > 0)
                            read += n;
                    }

                    // All originalLength bytes are written, whatever count the loop actually read.
                    destStream.Write(original, 0, original.Length);
                }
            }
        }
    }
}
