using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Selrinor {
    /// <summary>
    /// What the B2 request classes share: the native API's calls (JSON POSTs to the account's
    /// API URL, authorized with the token of a pooled B2Config), its error replies and its
    /// retries. A non-2xx reply becomes an error in B2's domain whose code is the HTTP status
    /// (404 becomes -2), with the reply's "code" in UserInfo. An expired token (401) drops the
    /// pooled config so the next attempt authorizes anew; 408, 429 and 5xx statuses and dropped
    /// connections are retried with a growing sleep while theOD lets the operation continue.
    /// </summary>
    internal static class B2Request {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const int INITIAL_RETRY_SLEEP_MILLIS = 1000;
        private const int MAX_RETRY_SLEEP_MILLIS = 16000;
        private const int MAX_RETRIES = 6;

        /// <summary>
        /// One attempt of a retried operation: true on success; false with error set, and
        /// outDropConfig true when the config's token was refused.
        /// </summary>
        internal delegate bool Attempt(B2Config theConfig, ref bool outDropConfig, ref FError error);

        /// <summary>
        /// Runs theAttempt with a pooled config until it succeeds or fails for good.
        /// </summary>
        internal static bool WithConfig(string theKeyId, string theApplicationKey, Attempt theAttempt, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
            int sleepMillis = INITIAL_RETRY_SLEEP_MILLIS;
            for (int retries = 0; ; retries++) {
                B2Config config = B2ConfigFactory.SharedB2ConfigFactory.AcquireB2Config(theKeyId, theApplicationKey, theOD, ref error);
                if (config == null) {
                    return false;
                }
                bool dropConfig = false;
                bool ok = theAttempt(config, ref dropConfig, ref error);
                if (!dropConfig) {
                    B2ConfigFactory.SharedB2ConfigFactory.ReleaseB2Config(config, theKeyId);
                }
                if (ok) {
                    return true;
                }
                if (dropConfig && retries == 0) {
                    continue;
                }
                if (!ShouldRetry(error) || retries >= MAX_RETRIES || (theOD != null && !theOD.OpShouldContinue(ref error))) {
                    return false;
                }
                if (theDTD != null) {
                    theDTD.DataTransferDidRestart();
                }
                log.Info("sleeping " + sleepMillis + " ms before retrying B2 request (got error " + error + ")");
                Thread.Sleep(sleepMillis);
                sleepMillis = Math.Min(sleepMillis * 2, MAX_RETRY_SLEEP_MILLIS);
            }
        }

        internal static bool ShouldRetry(FError theError) {
            if (theError.Domain == B2.GetErrorDomain()) {
                return theError.Code == 408 || theError.Code == 429 || theError.Code >= 500;
            }
            return theError.IsConnectionResetError() || theError.IsTransientError();
        }

        /// <summary>
        /// POSTs theBody as JSON to the API call theName (e.g. "b2_list_buckets") and returns
        /// the reply's JSON.
        /// </summary>
        internal static JObject CallAPI(B2Config theConfig, string theName, Dictionary<string, object> theBody, ref bool outDropConfig, ref FError error) {
            byte[] body = JSONSerialization.DataWithObject(theBody, ref error);
            if (body == null) {
                return null;
            }
            HTTPConnection conn = new HTTPConnection(new Uri(theConfig.ApiUrlString + "/b2api/v2/" + theName), "POST");
            conn.SetRequestHeader("Authorization", theConfig.AuthorizationToken);
            conn.SetRequestHeader("Content-Type", "application/json");
            conn.SetRequestHeader("User-Agent", B2.GetArqUserAgent());
            using (MemoryStream request = new MemoryStream(body))
            using (MemoryStream response = new MemoryStream()) {
                if (!Send(conn, request, 0, request.Length, response, null, ref outDropConfig, ref error)) {
                    return null;
                }
                return ParseJSON(response.ToArray(), theName, ref error);
            }
        }

        /// <summary>
        /// Executes theConn and turns a non-2xx reply into an error.
        /// </summary>
        internal static bool Send(HTTPConnection theConn, MemoryStream theRequestBody, long theOffset, long theLength, MemoryStream theResponseBody, DataTransferDelegate theDTD, ref bool outDropConfig, ref FError error) {
            long start = theResponseBody.Length;
            theResponseBody.Position = start;
            if (!theConn.ExecuteRequest(theRequestBody, theOffset, theLength, theResponseBody, theDTD, ref error)) {
                return false;
            }
            int status = theConn.ResponseCode;
            if (status >= 200 && status <= 299) {
                return true;
            }
            byte[] all = theResponseBody.ToArray();
            string replyText = Encoding.UTF8.GetString(all, (int)start, all.Length - (int)start);
            theResponseBody.SetLength(start);
            string code = null;
            string message = "HTTP " + status;
            try {
                // e.g. {"status": 401, "code": "expired_auth_token", "message": "..."}
                JObject json = JObject.Parse(replyText);
                code = (string)json["code"];
                message = (string)json["message"] ?? message;
            } catch (Exception e) {
                log.Debug("B2 error response is not JSON: " + e.Message);
            }
            if (status == 401 && ("expired_auth_token".Equals(code) || "bad_auth_token".Equals(code))) {
                outDropConfig = true;
            }
            UserInfo userInfo = new UserInfo();
            userInfo.Put("HTTPStatusCode", status);
            if (code != null) {
                userInfo.Put("code", code);
            }
            error = new FError(B2.GetErrorDomain(), status == 404 ? -2 : status, theConn.Method + " " + theConn.URI.GetLeftPart(UriPartial.Path) + ": " + message, userInfo);
            return false;
        }

        internal static JObject ParseJSON(byte[] theData, string theWhat, ref FError error) {
            try {
                return JObject.Parse(Encoding.UTF8.GetString(theData));
            } catch (Exception e) {
                error = new FError(B2.GetErrorDomain(), -1, "error parsing " + theWhat + " response: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// A file name as B2 wants it in URLs and headers: each path segment percent-encoded, the
        /// slashes kept.
        /// </summary>
        internal static string EncodedFileName(string theFileName) {
            string[] segments = theFileName.Split('/');
            for (int i = 0; i < segments.Length; i++) {
                segments[i] = Uri.EscapeDataString(segments[i]);
            }
            return string.Join("/", segments);
        }

        /// <summary>
        /// An item for a file record of a listing or upload reply.
        /// </summary>
        internal static Item ItemWithFileJSON(JToken theFile) {
            Item item = new Item();
            item.Name = Strings.GetLastPathComponent((string)theFile["fileName"]);
            item.IsDirectory = false;
            item.ItemId = (string)theFile["fileId"];
            item.FileSize = (ulong)(long)theFile["contentLength"];
            long uploadMillis = theFile["uploadTimestamp"] != null ? (long)theFile["uploadTimestamp"] : 0;
            item.FileLastModifiedUtc = DateTimeOffset.FromUnixTimeMilliseconds(uploadMillis).UtcDateTime;
            item.CreatedDateUtc = item.FileLastModifiedUtc;
            string sha1 = (string)theFile["contentSha1"];
            if (sha1 != null && sha1.StartsWith("unverified:")) {
                sha1 = sha1.Substring("unverified:".Length);
            }
            if (sha1 != null && !sha1.Equals("none")) {
                item.Checksum = "sha1:" + sha1;
            }
            return item;
        }
    }
}
