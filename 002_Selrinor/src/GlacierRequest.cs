/*
 * Runs one Glacier REST call with retries. Execute calls ExecuteOnce in a loop, clearing the
 * response stream before each attempt. Each attempt builds a fresh HTTPConnection, copies the
 * stored headers, adds the API version, hashes the body slice and signs the request with the
 * current time. A non-2xx reply becomes an FError whose UserInfo carries HTTPStatusCode and
 * AmazonCode, and Execute reads those back to decide whether to retry. Sleeps run 500, 1000, 2000,
 * 4000, 5000 and 5000 ms, giving at most seven attempts.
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
    /// One Glacier REST call, signed by a GlacierAuthorizationProvider. Execute returns the
    /// response on a 2xx status and null with error set otherwise. Server errors (500, 503,
    /// throttling) and dropped connections are retried with a growing sleep while theOD lets
    /// the operation continue.
    /// </summary>
    public class GlacierRequest {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const string GLACIER_API_VERSION = "2012-06-01";
        private const int INITIAL_RETRY_SLEEP_MILLIS = 500;
        private const int MAX_RETRY_SLEEP_MILLIS = 5000;
        private const int MAX_RETRIES = 6;

        private string _method;
        private Uri _uri;
        private string _regionName;
        private GlacierAuthorizationProvider _gap;
        /// <summary>
        /// Names match ignoring case, so setting "content-type" after "Content-Type" replaces the
        /// first value.
        /// </summary>
        private Dictionary<string, string> _headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public GlacierRequest(string theMethod, Uri theURI, string theRegionName, GlacierAuthorizationProvider theGAP) {
            _method = theMethod;
            _uri = theURI;
            _regionName = theRegionName;
            _gap = theGAP;
        }

        public void SetHeader(string theName, string theValue) {
            _headers[theName] = theValue;
        }

        public GlacierResponse Execute(MemoryStream theRequestBody, long theOffset, long theLength, MemoryStream theResponseBody, OpDelegate theOD, ref FError error) {
            int sleepMillis = INITIAL_RETRY_SLEEP_MILLIS;
            for (int retries = 0; ; retries++) {
                // A failed attempt's error body is removed, so the next attempt's reply is not
                // appended to it.
                Streams.SetLengthAndPositionToZero(theResponseBody);
                GlacierResponse response = ExecuteOnce(theRequestBody, theOffset, theLength, theResponseBody, ref error);
                if (response != null) {
                    return response;
                }
                // These are the values ExecuteOnce puts into UserInfo when the server answered
                // with an error status.
                int status = error.UserInfo.GetInt("HTTPStatusCode");
                string amazonCode = error.UserInfo.GetString("AmazonCode");
                bool retry = status == 500 || status == 503 || "ThrottlingException".Equals(amazonCode)
                    || error.IsConnectionResetError() || error.IsTransientError();
                // The checks are made in order. A non-retryable error or the seventh failure ends
                // the loop without asking theOD. theOD is asked only when a retry would otherwise
                // follow, and it may replace error.
                if (!retry || retries >= MAX_RETRIES || (theOD != null && !theOD.OpShouldContinue(ref error))) {
                    log.Error(_method + " " + _uri.GetLeftPart(UriPartial.Path) + ": " + error);
                    return null;
                }
                log.Info("sleeping " + sleepMillis + " ms before retrying " + _method + " " + _uri.GetLeftPart(UriPartial.Path) + " (got error " + error + ")");
                Thread.Sleep(sleepMillis);
                // Doubles each time but is capped at 5000 ms.
                sleepMillis = Math.Min(sleepMillis * 2, MAX_RETRY_SLEEP_MILLIS);
            }
        }

        private GlacierResponse ExecuteOnce(MemoryStream theRequestBody, long theOffset, long theLength, MemoryStream theResponseBody, ref FError error) {
            HTTPConnection conn = new HTTPConnection(_uri, _method);
            foreach (KeyValuePair<string, string> header in _headers) {
                conn.SetRequestHeader(header.Key, header.Value);
            }
            // Set on every attempt, because each attempt starts from a new connection.
            conn.SetRequestHeader("x-amz-glacier-version", GLACIER_API_VERSION);
            string payloadSHA256;
            // The hash covers only theLength bytes from theOffset, the same slice that is sent.
            // With no body, the hash of empty data is used.
            if (theRequestBody != null) {
                using (MemoryStream slice = new MemoryStream(theRequestBody.ToArray(), (int)theOffset, (int)theLength)) {
                    payloadSHA256 = SHA256Hash.HashStream(slice);
                }
            } else {
                payloadSHA256 = SHA256Hash.HashData(new byte[0]);
            }
            // Signed with the time of this attempt, so a retried request carries a fresh
            // timestamp.
            _gap.SetAuthorizationOnHTTPConnection(conn, _regionName, payloadSHA256, DateTime.UtcNow);
            if (!conn.ExecuteRequest(theRequestBody, theOffset, theLength, theResponseBody, null, ref error)) {
                return null;
            }
            int status = conn.ResponseCode;
            // The body of a 2xx reply is already in theResponseBody; only the status and headers
            // are returned.
            if (status >= 200 && status <= 299) {
                return new GlacierResponse(status, conn.ResponseHeaders);
            }
            // Glacier reports errors as JSON: {"code": "...", "message": "...", "type": "..."}.
            UserInfo userInfo = new UserInfo();
            userInfo.Put("HTTPStatusCode", status);
            string message = "HTTP " + status;
            // For a body that is not JSON, or lacks those fields, the message stays "HTTP
            // <status>" and there is no AmazonCode, so retrying depends on the status alone.
            try {
                JObject json = JObject.Parse(Encoding.UTF8.GetString(theResponseBody.ToArray()));
                string code = (string)json["code"];
                string amazonMessage = (string)json["message"];
                if (code != null) {
                    userInfo.Put("AmazonCode", code);
                }
                if (amazonMessage != null) {
                    userInfo.Put("AmazonMessage", amazonMessage);
                    message = amazonMessage;
                }
            } catch (Exception e) {
                log.Debug("Glacier error response is not JSON: " + e.Message);
            }
            // Every error status gets this same code; the status and Amazon code stay in userInfo
            // for Execute.
            error = new FError(GlacierService.GetErrorDomain(), GlacierService.GLACIER_ERROR_AMAZON_ERROR, _method + " " + _uri.GetLeftPart(UriPartial.Path) + ": " + message, userInfo);
            return null;
        }
    }
}
