/*
 * Checks two support classes: a file compressed and decompressed comes back unchanged with a
 * header that gives the packed length, and an SQLite connection keeps a failed query's error until
 * it is cleared.
 */
using System;
using System.IO;
using LiquidCompiler;
using Xunit;

public class SupportTests {
    [Fact]
    public void ACompressedFileHoldsOnlyTheWrittenBytes() {
        string source = Path.GetTempFileName(), packed = Path.GetTempFileName(), unpacked = Path.GetTempFileName();
        var data = new byte[5000];
        // Seed 1 gives the same 5000 bytes on each run.
        new System.Random(1).NextBytes(data);
        File.WriteAllBytes(source, data);

        Compression.CompressFile(source, packed, CompressionType.Deflate);
        byte[] file = File.ReadAllBytes(packed);
        // the original length (8 bytes), the packed length (4 bytes), then the packed bytes
        int stored = BitConverter.ToInt32(file, 8);
        Compression.DecompressFile(packed, unpacked, CompressionType.Deflate);

        Assert.Equal(data, File.ReadAllBytes(unpacked));
        // The header takes 12 bytes, so the stored packed length must be everything after it.
        Assert.Equal(file.Length - 12, stored);
        // Compressing the same bytes in memory must give the length the file stored.
        Assert.Equal(Compression.Compress(data).Length, stored);
    }

    [Fact]
    public void SQLiteErrorsAreKeptUntilCleared() {
        var db = new SQLite();
        db.Open();
        Assert.Equal("1", db.ExecuteScalar("SELECT 1"));

        // This query names a table that does not exist, so it fails and leaves an error behind.
        db.ExecuteScalar("SELECT * FROM missing");
        Assert.True(db.HasErrors);
        Assert.Contains("missing", db.GetError());

        db.ClearError();
        Assert.False(db.HasErrors);
    }
}
