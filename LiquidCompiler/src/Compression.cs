/*
 * Compresses and decompresses data with Deflate, either as in-memory byte arrays or from one file
 * to another. The in-memory pair works on raw Deflate data with no length header. The file pair
 * uses a container: an 8-byte original length, a 4-byte compressed length, then the compressed
 * body, packed with Deflate or GZip as the caller chooses. The container does not record which
 * format was used, so DecompressFile must be given the same CompressionType that CompressFile was
 * given. Both file methods open the destination with FileMode.Create, which replaces any existing
 * file.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace LiquidCompiler
{
    public static class Compression
    {
        public static byte[] Compress(byte[] data)
        {
            MemoryStream output = new MemoryStream();
            using (DeflateStream dStream = new DeflateStream(output, CompressionLevel.Optimal))
            {
                dStream.Write(data, 0, data.Length);
            }
            // This runs after the using block on purpose: disposing the DeflateStream writes the
            // final compressed block into output. MemoryStream.ToArray still works on a closed
            // stream.
            return output.ToArray();
        }

        public static byte[] Decompress(byte[] data)
        {
            MemoryStream input = new MemoryStream(data);
            MemoryStream output = new MemoryStream();
            using (DeflateStream dStream = new DeflateStream(input, CompressionMode.Decompress))
            {
                // CopyTo pulls until the Deflate stream reports its end, so the result can be any
                // size and needs no stored length.
                dStream.CopyTo(output);
            }
            return output.ToArray();
        }

        public static void CompressFile(string sourceFile, string destinationFile, CompressionType compressType)
        {
            // make sure the source file is there
            if (String.IsNullOrWhiteSpace(sourceFile))
            {
                throw new ArgumentNullException("sourceFile");
            }

            if (String.IsNullOrWhiteSpace(destinationFile))
            {
                throw new ArgumentNullException("destinationFile");
            }

            Stream stream = null;

            // read the source file into a byte array
            using (FileStream sourceStream = new FileStream(sourceFile, FileMode.OpenOrCreate, FileAccess.Read, FileShare.None, bufferSize: 4096))
            {
                using (FileStream destinationStream = new FileStream(destinationFile, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 4096))
                {
                    Int64 fileLength = sourceStream.Length;
                    // BitConverter gives 8 bytes in the platform's byte order, and DecompressFile
                    // reads them back the same way.
                    byte[] lengthBytes = System.BitConverter.GetBytes(fileLength);
                    destinationStream.Write(lengthBytes, 0, lengthBytes.Length);

                    // The whole source is held in memory at once, so this array is as large as the
                    // file.
                    byte[] buffer = new byte[fileLength];
                    sourceStream.Read(buffer, 0, buffer.Length);

                    MemoryStream memStream = new MemoryStream();
                    if (compressType == CompressionType.Deflate)
                    {
                        stream = new DeflateStream(memStream, CompressionMode.Compress);
                    }
                    else
                    {
                        stream = new GZipStream(memStream, CompressionMode.Compress);
                    }
                    using (stream)
                    {
                        stream.Write(buffer, 0, buffer.Length);
                    }

                    // ToArray gives exactly the written data, without the buffer's padding.
                    byte[] compressedBytes = memStream.ToArray();
                    // The compressed length is an Int32, so it takes 4 bytes. For example, a
                    // 1000-byte file that compresses to 300 bytes gives an output of 8 + 4 + 300 =
                    // 312 bytes.
                    lengthBytes = System.BitConverter.GetBytes(compressedBytes.Length);
                    destinationStream.Write(lengthBytes, 0, lengthBytes.Length);
                    destinationStream.Write(compressedBytes, 0, compressedBytes.Length);
                }
            }
        }

        public static void DecompressFile(string sourceFile, string destinationFile, CompressionType compressionType)
        {
            // make sure the source file is there
            if (String.IsNullOrWhiteSpace(sourceFile))
            {
                throw new ArgumentNullException("sourceFile");
            }

            if (String.IsNullOrWhiteSpace(destinationFile))
            {
                throw new ArgumentNullException("destinationFile");
            }

            // read the source file into a byte array
            Stream stream = null;
            using (FileStream sourceStream = new FileStream(sourceFile, FileMode.OpenOrCreate, FileAccess.Read, FileShare.None, bufferSize: 4096))
            {
                using (FileStream destinationStream = new FileStream(destinationFile, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 4096))
                {
                    // The headers are read in the order CompressFile writes them: first the 8-byte
                    // original size, then the 4-byte compressed size.
                    byte[] lengthBytes = new byte[8];
                    sourceStream.Read(lengthBytes, 0, lengthBytes.Length);
                    Int64 fileLength = BitConverter.ToInt64(lengthBytes, 0); // Read the first 8 bytes as file size
                    lengthBytes = new byte[4];
                    sourceStream.Read(lengthBytes, 0, lengthBytes.Length);
                    int compressedLength = BitConverter.ToInt32(lengthBytes, 0);  // Read the next 4 bytes as compressed length

                    // The output buffer is sized from the stored original length, so exactly
                    // fileLength bytes are written whatever the stream yields.
                    byte[] buffer = new byte[fileLength];
                    byte[] compressedBytes = new byte[compressedLength];
                    sourceStream.Read(compressedBytes, 0, compressedBytes.Length);

                    MemoryStream memStream = new MemoryStream(compressedBytes);

                    if (compressionType == CompressionType.Deflate)
                    {
                        stream = new DeflateStream(memStream, CompressionMode.Decompress);
                    }
                    else
                    {
                        stream = new GZipStream(memStream, CompressionMode.Decompress);
                    }

                    using (stream)
                    {
                        int total = 0;
                        int read;
                        // A decompressing stream can return fewer bytes than asked for, so the
                        // loop keeps reading at offset total. For example, with a 10-byte buffer,
                        // reads of 6 and then 4 bytes fill it and stop the loop. A return of 0
                        // stops the loop early.
                        while (total < buffer.Length && (read = stream.Read(buffer, total, buffer.Length - total)) > 0)
                        {
                            total += read;
                        }
                    }

                    // If the stream ended before the buffer was full, the remaining bytes are
                    // still zero and are written as well.
                    destinationStream.Write(buffer, 0, buffer.Length);
                }
            }
        }
    }
}
