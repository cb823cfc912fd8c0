using System;
using System.IO;
using System.Text.RegularExpressions;

namespace Selrinor {
    /// <summary>
    /// Downloads a file by name from the account's download URL, appending it to the output
    /// stream. A positive length asks for that many bytes from offset; otherwise the whole file
    /// is read. A missing file is code -2.
    /// </summary>
    public class B2DownloadFileRequest {
        private string _keyId;
        private string _applicationKey;
        private string _fullPath;
        private long _offset;
        private long _length;
        private MemoryStream _outBuffer;
        private DataTransferDelegate _dtd;

        public B2DownloadFileRequest(string theKeyId, string theApplicationKey, string theFullPath, long theOffset, long theLength, MemoryStream theOutBuffer, DataTransferDelegate theDTD) {
            _keyId = theKeyId;
            _applicationKey = theApplicationKey;
            _fullPath = theFullPath;
            _offset = theOffset;
            _length = theLength;
            _outBuffer = theOutBuffer;
            _dtd = theDTD;
        }

        public bool DownloadFile(OpDelegate theOD, ref FError error) {
            // theFullPath is "/bucket/path/to/file".
            Match match = Regex.Match(_fullPath, "^/([^/]+)/(.+)$");
            if (!match.Success) {
                error = new FError(B2.GetErrorDomain(), -1, "invalid file path: must begin with bucket name: " + _fullPath);
                return false;
            }
            string bucketName = match.Groups[1].Value;
            string fileName = match.Groups[2].Value;
            long start = _outBuffer.Length;
            return B2Request.WithConfig(_keyId, _applicationKey, delegate(B2Config config, ref bool dropConfig, ref FError attemptError) {
                // A retry starts over, so whatever an earlier attempt appended goes first.
                _outBuffer.SetLength(start);
                _outBuffer.Position = start;
                Uri uri = new Uri(config.DownloadUrlString + "/file/" + Uri.EscapeDataString(bucketName) + "/" + B2Request.EncodedFileName(fileName));
                HTTPConnection conn = new HTTPConnection(uri, "GET");
                conn.SetRequestHeader("Authorization", config.AuthorizationToken);
                conn.SetRequestHeader("User-Agent", B2.GetArqUserAgent());
                if (_length > 0) {
                    conn.AddRange(_offset, _offset + _length - 1);
                }
                return B2Request.Send(conn, null, 0, 0, _outBuffer, _dtd, ref dropConfig, ref attemptError);
            }, _dtd, theOD, ref error);
        }
    }
}
