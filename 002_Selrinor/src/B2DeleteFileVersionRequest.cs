/*
 * Deletes one stored file version through B2Request.WithConfig. The request needs both the file
 * name and its file id, so other versions of the same name are not touched.
 */
using System.Collections.Generic;

namespace Selrinor {
    /// <summary>
    /// b2_delete_file_version: deletes one version of a file, named by file name and file id.
    /// </summary>
    public class B2DeleteFileVersionRequest {
        private string _keyId;
        private string _applicationKey;
        private string _fileName;
        private string _fileId;

        public B2DeleteFileVersionRequest(string theKeyId, string theApplicationKey, string theFileName, string theFileId) {
            _keyId = theKeyId;
            _applicationKey = theApplicationKey;
            _fileName = theFileName;
            _fileId = theFileId;
        }

        public bool DeleteFileVersion(OpDelegate theOD, ref FError error) {
            return B2Request.WithConfig(_keyId, _applicationKey, delegate(B2Config config, ref bool dropConfig, ref FError attemptError) {
                Dictionary<string, object> body = new Dictionary<string, object> {
                    { "fileName", _fileName },
                    { "fileId", _fileId }
                };
                // Success is only a non-null reply from CallAPI. The reply body is ignored, and
                // failures come back through attemptError.
                return B2Request.CallAPI(config, "b2_delete_file_version", body, ref dropConfig, ref attemptError) != null;
            }, null, theOD, ref error);
        }
    }
}
