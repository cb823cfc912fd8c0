using System;
using System.Reflection;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
    /// <summary>
    /// Turns an HTTP error reply into an FError. A JSON body gives the message, code and
    /// first-error details; any other body falls back to the HTTP status as code.
    /// </summary>
    public class GoogleDriveErrorResult
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private FError myError;

        public GoogleDriveErrorResult(string theAction, byte[] theData, string theContentType, int theHTTPStatusCode)
        {
            myError = GoogleDriveError(theAction, theData, theContentType, theHTTPStatusCode);
            if(myError == null) {
                myError = new FError(GoogleDrive.GetErrorDomain(), theHTTPStatusCode, theAction + ": HTTP error " + theHTTPStatusCode.ToString());
            }
        }

        public FError Error {
            get {
                return myError;
            }
        }

        private FError GoogleDriveError(string theAction, byte[] theData, string theContentType, int theHTTPStatusCode)
        {
            /*
             {
              "error": {
                "errors": [
                  {
                    "domain": "usageLimits",
                    "reason": "userRateLimitExceeded",
                    "message": "User Rate Limit Exceeded"
                  }
                ],
                "code": 403,
                "message": "User Rate Limit Exceeded. Rate of requests for user exceed configured project quota. You may consider re-evaluating expected per-user traffic to the API and adjust project quota limits accordingly. You may monitor aggregate quota usage and adjust limits in the API Console: https://console.developers.google.com/apis/api/drive.googleapis.com/quotas?project=<project-id>"
              }
            }

            If the error occurs in a part of the request that cannot be reported as part of the response, such as a network error that occurs while the response body is being sent, the error is logged rather than sent as a response.
            For errors that occur before the response body is sent, the HTTP response contains the relevant error code and the response body contains a JSON structure like the following:
            {
                "error": {
                  "errors": [
                   {
                    "domain": string,
                    "reason": string,
                    "message": string,
                    "locationType": string,
                    "location": string
                   }
                  ],
                  "code": integer,
                  "message": string
                 }
            }
             
             */
            if(theContentType != null && theContentType.StartsWith("application/json")) {
                string body = Encoding.UTF8.GetString(theData);
                log.Debug("google drive response json: " + body);
                // A body labelled JSON that fails to parse throws out of the constructor; there is
                // no fallback for it.
                JObject err = JObject.Parse(body);

                string errMessage = body;
                int errCode = -1;
                UserInfo errUserInfo = new UserInfo();
                JToken errorToken = err["error"];
                if(errorToken != null) {
                    // the error maybe contain a message and a code if its a structured error
                    if(errorToken is JObject) {
                        JToken m = errorToken["message"];
                        if(m != null) {
                            errMessage = m.ToString();
                        }
                        JToken c = errorToken["code"];
                        if(c != null) {
                            // The JSON code is normally the HTTP status; it is kept unless the
                            // overrides below replace it.
                            errCode = (int)c;
                        }
                    } else {
                        errMessage = errorToken.ToString();
                    }
                    // try to pull these out, for -2 errors you need more details
                    try {
                        if(errorToken["errors"] != null && (errorToken["errors"] is JArray)) {
                            JArray errorsJson = err["error"]["errors"] as JArray;
                            // Only the first entry is used. The locationType, location and reason
                            // details are what the create paths read to spot a missing parent.
                            JObject errorInfo = errorsJson[0] as JObject;
                            string locationType = JObjects.StringValue(errorInfo, "locationType");
                            if (locationType != null) {
                                errUserInfo.Put("locationType", locationType);
                            }
                            string location = JObjects.StringValue(errorInfo, "location");
                            if(location != null) {
                                errUserInfo.Put("location", location);
                            }
                            string reason = JObjects.StringValue(errorInfo, "reason");
                            if(reason != null) {
                                errUserInfo.Put("reason", reason);
                            }
                        }
                    } catch (Exception ex) {
                        log.Error("failed to parse errors: " + ex.Message);
                    }
                }

                // override for HTTP status codes
                if(theHTTPStatusCode == 403) {
                    errCode = -12;
                } else if(theHTTPStatusCode == 404) {
                    errCode = -2;
                }

                return new FError(GoogleDrive.GetErrorDomain(), errCode, errMessage, errUserInfo);
            }
            return null;
        }
    }
}
