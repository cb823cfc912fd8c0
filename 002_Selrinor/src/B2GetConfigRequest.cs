/*
 * Authorizes the key with b2_authorize_account and builds a B2Config from the reply. GetConfig
 * retries GetConfigOnce with doubling waits while the error can be retried, the retry limit is not
 * reached, and the op delegate lets it continue. GetConfigOnce sends Basic credentials, requires
 * all four account values, and records the bucket a restricted key may use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Selrinor {
    /// <summary>
    /// b2_authorize_account: signs in with the key id and application key and returns the
    /// account's API URL, download URL and token. A key restricted to one bucket reports that
    /// bucket in AllowedBucketIdsByName; an unrestricted key leaves it null.
    /// </summary>
    public class B2GetConfigRequest {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const string AUTHORIZE_URL = "https://api.backblazeb2.com/b2api/v2/b2_authorize_account";
        private const int INITIAL_RETRY_SLEEP_MILLIS = 1000;
        /// <summary>
        /// Allows up to five attempts in all, with waits of 1000, 2000, 4000 and 8000 ms between
        /// them, 15 seconds at most.
        /// </summary>
        private const int MAX_RETRIES = 4;

        private string _keyId;
        private string _applicationKey;

        public B2GetConfigRequest(string theKeyId, string theApplicationKey) {
            _keyId = theKeyId;
            _applicationKey = theApplicationKey;
        }

        public B2Config GetConfig(OpDelegate theOD, ref FError error) {
            int sleepMillis = INITIAL_RETRY_SLEEP_MILLIS;
            for (int retries = 0; ; retries++) {
                B2Config config = GetConfigOnce(ref error);
                if (config != null) {
                    return config;
                }
                // Stops on an error that can't be retried, after the fourth retry, or when the op
                // delegate says stop, which may replace the error.
                if (!B2Request.ShouldRetry(error) || retries >= MAX_RETRIES || (theOD != null && !theOD.OpShouldContinue(ref error))) {
                    return null;
                }
                log.Info("sleeping " + sleepMillis + " ms before retrying b2_authorize_account (got error " + error + ")");
                Thread.Sleep(sleepMillis);
                sleepMillis *= 2;
            }
        }

        private B2Config GetConfigOnce(ref FError error) {
            HTTPConnection conn = new HTTPConnection(new Uri(AUTHORIZE_URL), "GET");
            // Standard HTTP Basic credentials: the UTF-8 "keyId:applicationKey" string,
            // Base64-encoded.
            conn.SetRequestHeader("Authorization", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(_keyId + ":" + _applicationKey)));
            conn.SetRequestHeader("User-Agent", B2.GetArqUserAgent());
            using (MemoryStream response = new MemoryStream()) {
                // There is no config to drop during authorization, so this flag's result is not
                // used.
                bool unusedDropConfig = false;
                if (!B2Request.Send(conn, null, 0, 0, response, null, ref unusedDropConfig, ref error)) {
                    return null;
                }
                JObject json = B2Request.ParseJSON(response.ToArray(), "b2_authorize_account", ref error);
                if (json == null) {
                    return null;
                }
                Dictionary<string, string> allowedBucketIdsByName = null;
                JToken allowed = json["allowed"];
                // Only a string bucketId marks a restricted key. A null or missing one leaves the
                // map null, meaning the key is not limited to one bucket.
                if (allowed != null && allowed["bucketId"] != null && allowed["bucketId"].Type == JTokenType.String) {
                    allowedBucketIdsByName = new Dictionary<string, string>();
                    allowedBucketIdsByName[(string)allowed["bucketName"]] = (string)allowed["bucketId"];
                }
                string accountId = (string)json["accountId"];
                string token = (string)json["authorizationToken"];
                string apiUrl = (string)json["apiUrl"];
                string downloadUrl = (string)json["downloadUrl"];
                // All four values are needed to build the config; a reply missing any one is an
                // error with code -1.
                if (accountId == null || token == null || apiUrl == null || downloadUrl == null) {
                    error = new FError(B2.GetErrorDomain(), -1, "b2_authorize_account response is missing account values");
                    return null;
                }
                return new B2Config(accountId, token, apiUrl, downloadUrl, allowedBucketIdsByName);
            }
        }
    }
}
