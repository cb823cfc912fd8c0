/*
 * Lists the account's buckets with one b2_list_buckets call. B2Request.WithConfig authorizes the
 * call with a pooled config and retries it. The reply is written back out as compact UTF-8 JSON so
 * that B2Bucket.GetBucketsWithJSONData can parse it.
 */
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Selrinor {
    /// <summary>
    /// b2_list_buckets: the account's buckets.
    /// </summary>
    public class B2ListBucketsRequest {
        private string _keyId;
        private string _applicationKey;

        public B2ListBucketsRequest(string theKeyId, string theApplicationKey) {
            _keyId = theKeyId;
            _applicationKey = theApplicationKey;
        }

        public List<B2Bucket> GetB2Buckets(OpDelegate theOD, ref FError error) {
            JObject reply = null;
            bool ok = B2Request.WithConfig(_keyId, _applicationKey, delegate(B2Config config, ref bool dropConfig, ref FError attemptError) {
                Dictionary<string, object> body = new Dictionary<string, object> { { "accountId", config.AccountId } };
                reply = B2Request.CallAPI(config, "b2_list_buckets", body, ref dropConfig, ref attemptError);
                // A null reply leaves attemptError set, and returning false lets WithConfig decide
                // whether to try again. WithConfig returns true only after this returns true, so
                // reply is non-null whenever ok is true.
                return reply != null;
            }, null, theOD, ref error);
            if (!ok) {
                return null;
            }
            return B2Bucket.GetBucketsWithJSONData(Encoding.UTF8.GetBytes(reply.ToString(Formatting.None)), ref error);
        }
    }
}
