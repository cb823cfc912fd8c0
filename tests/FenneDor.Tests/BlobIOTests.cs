using System;
using System.IO;
using Selrinor;
using Xunit;

namespace FenneDor.Tests {
    public class BlobIOTests {
        [Fact]
        public void BlobLocReadsBackWhatItWrites() {
            BlobLoc loc = new BlobLoc("blob-id", true, true, "/packs/00/pack1.pack", 1234, 5678, true, CompressionType.kCompressionTypeLZ4);
            MemoryStream stream = new MemoryStream();
            FError error = null;
            Assert.True(loc.WriteToStream(stream, ref error));
            stream.Position = 0;
            // Read with format version 2, the same version written above.
            BlobLoc read = BlobLoc.New(stream, 2, ref error);
            Assert.Equal(loc, read);
            Assert.Equal("blob-id", read.BlobIdentifier);
            // Reading from one byte before the end cannot complete, so null and an error are
            // expected.
            stream.Position = stream.Length - 1;
            Assert.Null(BlobLoc.New(stream, 2, ref error));
            Assert.NotNull(error);
        }

        [Fact]
        public void BlobKeyReadsBackWhatItWritesAndOlderTreesHoldFewerFields() {
            FError error = null;
            BlobKey key = BlobKey.New(Arq5StorageType.Glacier, "archive-1", 42, new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc), "00112233445566778899aabbccddeeff00112233", true, BlobKeyCompressionType.BlobKeyCompressionGzip, ref error);
            MemoryStream stream = new MemoryStream();
            Assert.True(BlobKeyIO.Write(key, stream, ref error));
            stream.Position = 0;
            BlobKey read = null;
            // Version 22 reads every field written, so the key must round-trip equal.
            Assert.True(BlobKeyIO.Read(ref read, stream, 22, BlobKeyCompressionType.BlobKeyCompressionGzip, ref error));
            Assert.Equal(key, read);

            // This stream holds only the hash string; version 13 reads nothing more and defaults
            // the rest to S3 with no key stretching.
            MemoryStream old = new MemoryStream();
            StringIO.Write("00112233445566778899aabbccddeeff00112233", old);
            old.Position = 0;
            Assert.True(BlobKeyIO.Read(ref read, old, 13, BlobKeyCompressionType.BlobKeyCompressionNone, ref error));
            Assert.Equal(Arq5StorageType.S3, read.StorageType);
            Assert.False(read.StretchEncryptionKey);
        }
    }
}
