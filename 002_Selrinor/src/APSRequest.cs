using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Selrinor {
    /// <summary>
    /// One POST to the premium storage service. The command goes in a request header and its
    /// arguments in the body; the reply body goes to the caller's stream. Execute returns true on
    /// a 2xx status. Any other status becomes an error in SelrinorPremiumStorageConstants'
    /// domain whose code is the HTTP status, with the service's message when the body carries
    /// one. Server errors and dropped connections are retried with a growing sleep while theOD
    /// lets the operation continue.
    /// </summary>
    public class APSRequest {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const int INITIAL_RETRY_SLEEP_MILLIS = 1000;
        private const int MAX_RETRY_SLEEP_MILLIS = 16000;
        private const int MAX_RETRIES = 6;

        private Uri _uri;
        private Dictionary<string, string> _headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public APSRequest(Uri theURI) {
            _uri = theURI;
        }

        public void SetRequestHeader(string theName, string theValue) {
            _headers[theName] = theValue;
        }

        public bool Execute(MemoryStream theRequestBody, long theOffset, long theLength, MemoryStream theResponseBody, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
            int sleepMillis = INITIAL_RETRY_SLEEP_MILLIS;
            for (int retries = 0; ; retries++) {
                Streams.SetLengthAndPositionToZero(theResponseBody);
                if (ExecuteOnce(theRequestBody, theOffset, theLength, theResponseBody, theDTD, ref error)) {
                    return true;
                }
                bool serverError = error.IsErrorWithDomainAndCode(SelrinorPremiumStorageConstants.ErrorDomain, 500)
                    || error.IsErrorWithDomainAndCode(SelrinorPremiumStorageConstants.ErrorDomain, 503);
                bool retry = serverError || error.IsConnectionResetError() || error.IsTransientError();
                if (!retry || retries >= MAX_RETRIES || (theOD != null && !theOD.OpShouldContinue(ref error))) {
                    log.Error("premium storage request failed: " + error);
                    return false;
                }
                if (theDTD != null) {
                    theDTD.DataTransferDidRestart();
                }
                log.Info("sleeping " + sleepMillis + " ms before retrying premium storage request (got error " + error + ")");
                Thread.Sleep(sleepMillis);
                sleepMillis = Math.Min(sleepMillis * 2, MAX_RETRY_SLEEP_MILLIS);
            }
        }

        private bool ExecuteOnce(MemoryStream theRequestBody, long theOffset, long theLength, MemoryStream theResponseBody, DataTransferDelegate theDTD, ref FError error) {
            HTTPConnection conn = new HTTPConnection(_uri, "POST");
            foreach (KeyValuePair<string, string> header in _headers) {
                conn.SetRequestHeader(header.Key, header.Value);
            }
            if (!conn.ExecuteRequest(theRequestBody, theOffset, theLength, theResponseBody, theDTD, ref error)) {
                return false;
            }
            int status = conn.ResponseCode;
            if (status >= 200 && status <= 299) {
                return true;
            }
            string message = "HTTP " + status;
            try {
                JObject json = JObject.Parse(Encoding.UTF8.GetString(theResponseBody.ToArray()));
                string serviceMessage = (string)(json["message"] ?? json["error"]);
                if (serviceMessage != null) {
                    message = serviceMessage;
                }
            } catch (Exception e) {
                log.Debug("premium storage error response is not JSON: " + e.Message);
            }
            UserInfo userInfo = new UserInfo();
            userInfo.Put("HTTPStatusCode", status);
            error = new FError(SelrinorPremiumStorageConstants.ErrorDomain, status, "premium storage: " + message, userInfo);
            return false;
        }
    }
}
