using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;

namespace Selrinor {
    /// <summary>
    /// Uploads length bytes of the stream from offset as one file: b2_get_upload_url, then a POST
    /// to that URL with the file name and the SHA-1 of the bytes, which B2 checks. Returns the
    /// stored file as an Item (file id, size, "sha1:" checksum).
    /// </summary>
    public class B2UploadFileRequest {
        private string _keyId;
        private string _applicationKey;
        private string _bucketId;
        private string _fileName;
        private MemoryStream _stream;
        private long _offset;
        private long _length;

        public B2UploadFileRequest(string theKeyId, string theApplicationKey, string theBucketId, string theFileName, MemoryStream theStream, long theOffset, long theLength) {
            _keyId = theKeyId;
            _applicationKey = theApplicationKey;
            _bucketId = theBucketId;
            _fileName = theFileName;
            _stream = theStream;
            _offset = theOffset;
            _length = theLength;
        }

        public Item UploadFile(DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
            string sha1 = Strings.HexStringWithBytes(SHA1Hash.ComputeHash(_stream, _offset, _length)).ToLowerInvariant();
            Item ret = null;
            bool ok = B2Request.WithConfig(_keyId, _applicationKey, delegate(B2Config config, ref bool dropConfig, ref FError attemptError) {
                Dictionary<string, object> body = new Dictionary<string, object> { { "bucketId", _bucketId } };
                JObject uploadURL = B2Request.CallAPI(config, "b2_get_upload_url", body, ref dropConfig, ref attemptError);
                if (uploadURL == null) {
                    return false;
                }
                HTTPConnection conn = new HTTPConnection(new Uri((string)uploadURL["uploadUrl"]), "POST");
                conn.SetRequestHeader("Authorization", (string)uploadURL["authorizationToken"]);
                conn.SetRequestHeader("X-Bz-File-Name", B2Request.EncodedFileName(_fileName));
                conn.SetRequestHeader("Content-Type", "b2/x-auto");
                conn.SetRequestHeader("X-Bz-Content-Sha1", sha1);
                conn.SetRequestHeader("User-Agent", B2.GetArqUserAgent());
                using (MemoryStream response = new MemoryStream()) {
                    // A refused upload token belongs to this upload URL only; the account's
                    // token stays good.
                    bool unusedDropConfig = false;
                    if (!B2Request.Send(conn, _stream, _offset, _length, response, theDTD, ref unusedDropConfig, ref attemptError)) {
                        return false;
                    }
                    JObject file = B2Request.ParseJSON(response.ToArray(), "upload", ref attemptError);
                    if (file == null) {
                        return false;
                    }
                    ret = B2Request.ItemWithFileJSON(file);
                    return true;
                }
            }, theDTD, theOD, ref error);
            return ok ? ret : null;
        }
    }
}
