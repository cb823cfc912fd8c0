using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Selrinor;
using Xunit;

namespace FenneDor.Tests {
    public class StorageTests {
        [Fact]
        public void LocalFolderStorageWritesListsReadsAndRemovesAnObject() {
            string folder = Path.Combine(Path.GetTempPath(), "fennedor-storage-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try {
                // Built as StorageLocationFS builds the ItemFS of a FOLDER location on a local path:
                // the volume holding the path, PathPrefix = the path, temp dir "/temp" under it.
                FError error = null;
                Volume volume = VolumeManager.Shared.VolumeForPath(folder, ref error);
                Assert.True(volume != null, error?.ToString());
                ItemFS itemFS = new LocalItemFS(volume.MountPoint, Strings.GetStringByAppendingPathComponent(folder, "/temp"));
                string objectPath = Strings.GetStringByAppendingPathComponent(folder, "/plan/blobpacks/ab/cdef.pack");
                byte[] data = Encoding.ASCII.GetBytes("xxpack contentsyy");

                using (MemoryStream stream = new MemoryStream(data)) {
                    Item created = itemFS.CreateFile(stream, "test pack", 2, data.Length - 4, objectPath, null, null, null, null, null, ref error);
                    Assert.True(created != null, error?.ToString());
                }

                Dictionary<string, Item> items = itemFS.ItemsByNameInDirectory(Strings.GetStringByAppendingPathComponent(folder, "/plan/blobpacks/ab"), null, ref error);
                Assert.True(items != null, error?.ToString());
                Assert.Equal(new[] { "cdef.pack" }, items.Keys);
                Assert.Equal((ulong)(data.Length - 4), items["cdef.pack"].FileSize);

                Assert.Equal("pack contents", Encoding.ASCII.GetString(itemFS.ContentsOfFile(objectPath, null, null, ref error)));
                Assert.Equal("contents", Encoding.ASCII.GetString(itemFS.ContentsOfRange(5, 8, objectPath, null, null, ref error)));

                Assert.True(itemFS.RemoveFileAtPath(objectPath, null, null, ref error), error?.ToString());
                error = null;
                Assert.Null(itemFS.ItemAtPath(objectPath, null, ref error));
                Assert.NotNull(error);
            } finally {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void S3RequestSigningMatchesAWSPublishedSignatureV4Example() {
            // The GET Object example of AWS's S3 Signature Version 4 documentation.
            HTTPConnection conn = new HTTPConnection(new Uri("https://examplebucket.s3.amazonaws.com/test.txt"), "GET");
            conn.AddRange(0, 9);
            string emptyPayloadSHA256 = "e3b0c44298fc1c149afbf4c8996fb92427ae41e4649b934ca495991b7852b855";
            conn.SetRequestHeader("x-amz-content-sha256", emptyPayloadSHA256);
            conn.SetRequestHeader("x-amz-date", "20130524T000000Z");
            SignatureV4AuthorizationProvider sap = new SignatureV4AuthorizationProvider("AKIAIOSFODNN7EXAMPLE", "wJalrXUtnFEMI/K7MDENG/bPxRfiCYEXAMPLEKEY", "us-east-1");
            string stringToSign = null;
            string canonicalRequest = null;
            FError error = null;

            Assert.True(sap.SetAuthorizationOnHTTPConnection(conn, emptyPayloadSHA256, new DateTime(2013, 5, 24, 0, 0, 0, DateTimeKind.Utc), ref stringToSign, ref canonicalRequest, ref error));

            Assert.Equal("AWS4-HMAC-SHA256 Credential=AKIAIOSFODNN7EXAMPLE/20130524/us-east-1/s3/aws4_request,SignedHeaders=host;range;x-amz-content-sha256;x-amz-date,Signature=f0e8bdb87c964420e857bd35b5d6ed310bd44f0170aba48dd91039c6036bdb41",
                conn.GetRequestHeader("Authorization"));
        }
    }
}
