/*
 * Creates a bucket for the account named in the authorized config, with bucket type allPrivate.
 * The request goes through B2Request.WithConfig, which passes the config to the attempt delegate.
 */
using System.Collections.Generic;

namespace Selrinor {
    /// <summary>
    /// b2_create_bucket: creates a private bucket.
    /// </summary>
    public class B2CreateBucketRequest {
        private string _keyId;
        private string _applicationKey;
        private string _bucketName;

        public B2CreateBucketRequest(string theKeyId, string theApplicationKey, string theBucketName) {
            _keyId = theKeyId;
            _applicationKey = theApplicationKey;
            _bucketName = theBucketName;
        }

        public bool CreateBucket(OpDelegate theOD, ref FError error) {
            return B2Request.WithConfig(_keyId, _applicationKey, delegate(B2Config config, ref bool dropConfig, ref FError attemptError) {
                Dictionary<string, object> body = new Dictionary<string, object> {
                    { "accountId", config.AccountId },
                    { "bucketName", _bucketName },
                    { "bucketType", "allPrivate" }
                };
                // Any non-null reply counts as success; the reply's content is not read.
                return B2Request.CallAPI(config, "b2_create_bucket", body, ref dropConfig, ref attemptError) != null;
            }, null, theOD, ref error);
        }
    }
}
