/*
 * Sends authenticated requests to the Google Drive v3 API and manages the OAuth tokens they need.
 * Execute wraps ExecuteOnce in a retry loop. Each attempt builds a fresh HTTPConnection, attaches
 * the access token cached in GoogleDriveFactory for this refresh token (fetching one with
 * RequestAccessToken when none is cached), and turns non-success status codes into an FError.
 * Execute then uses that error's domain and code to decide whether to refresh the token, back off
 * and retry, ask the OpDelegate, or give up. The static GetTokens exchanges an authorization code
 * for the first access and refresh tokens. Headers, range and the 308 flag are set before Execute,
 * and the response code and headers are read after it.
 */
using System;
using System.IO;
using System.Text;
using log4net;
using System.Web;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Selrinor {
    public class GoogleDriveRequest {
        static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Backoff in seconds starts at 1, doubles after each sleeping retry and is capped at 16.
        /// MAX_RETRIES counts Google-domain failures, and MAX_RETRY_DURATION_SECONDS bounds the
        /// total time since Execute started.
        /// </summary>
        private const double INITIAL_RETRY_SLEEP = 1.0;
        private const double RETRY_SLEEP_GROWTH_FACTOR = 2.0;
        private const double MAX_RETRY_SLEEP = 16.0;
        private const int MAX_RETRIES = 6;
        private const double MAX_RETRY_DURATION_SECONDS = 600.0;

        /// <summary>
        /// Value of oauthClientName that selects the alternate web client identifier and its
        /// matching credential in RequestAccessToken. Any other value, including null, uses the
        /// default pair.
        /// </summary>
        private const string GOOGLE_CLIENT_ID_WEB_JULY_2024 = "WebJuly2024";
        
        private string emailAddress;
        private string method;
        private Uri uri;
        private string refreshToken;
        private string oauthClientName = null;
        private Dictionary<string, string> extraRequestHeaders = new Dictionary<string, string>();
        private int responseCode = 0;
        private bool treatResumeIncompleteAsSuccess = false; // because resumable upload chunk status is 308 (resume incomplete)
        private Dictionary<string, string> responseHeaders = new Dictionary<string, string>();
        /// <summary>
        /// A rangeFrom of -1 means no Range header; ExecuteOnce adds one only when rangeFrom is
        /// zero or more.
        /// </summary>
        private long rangeFrom = -1L;
        private long rangeTo = 0;

        /// <summary>
        /// Always uses the default client identifier, whatever client name later requests carry,
        /// and the requested scope depends on theUseAppdata. On success both tokens come from the
        /// JSON body. A non-200 status becomes an FError built from the response body by
        /// GoogleDriveErrorResult.
        /// </summary>
        public static bool GetTokens(string theAuthorizationCode, string theRedirectURI, ref string theAccessToken, ref string theRefreshToken, bool theUseAppdata, ref FError error) {
            Uri tokenUri = new Uri("https://accounts.google.com/o/oauth2/token");
            HTTPConnection conn = new HTTPConnection(tokenUri, "POST");
            conn.SetRequestHeader("Content-Type", "application/x-www-form-urlencoded");

            Dictionary<string, string> nameValuePairs = new Dictionary<string, string>();
            nameValuePairs.Add("code", theAuthorizationCode);
            nameValuePairs.Add("client_id", Strings.ArqDecodedString(GoogleConstants.GoogleDriveClientId));
            nameValuePairs.Add("client_secret", Strings.ArqDecodedString(EncodedSecrets.GoogleDriveClientSecret));
            nameValuePairs.Add("redirect_uri", theRedirectURI);
            nameValuePairs.Add("grant_type", "authorization_code");

            if (theUseAppdata) {
                // need email for backup stream
                nameValuePairs.Add("scope", "https://www.googleapis.com/auth/drive.appdata https://www.googleapis.com/auth/userinfo.email");
            }
            else {
                nameValuePairs.Add("scope", "https://www.googleapis.com/auth/drive.file https://www.googleapis.com/auth/userinfo.email");
            }

            string postString = Strings.WWWFormURLEncodedString(nameValuePairs);

            using (MemoryStream requestStream = new MemoryStream(Encoding.UTF8.GetBytes(postString))) {
                using (MemoryStream responseStream = new MemoryStream()) {
                    if (!conn.ExecuteRequest(requestStream, 0L, requestStream.Length, responseStream, null, ref error)) {
                        return false;
                    }

                    JToken responseJSON = JToken.Parse(Encoding.UTF8.GetString(responseStream.ToArray()));

                    if (conn.ResponseCode != 200) {
                        GoogleDriveErrorResult errorResult = new GoogleDriveErrorResult("POST " + tokenUri?.ToString(), responseStream.ToArray(), conn.GetResponseHeaderForKey("Content-Type"), conn.ResponseCode);
                        error = errorResult.Error;
                        return false;
                    }

                    theAccessToken = responseJSON["access_token"].Value<string>();
                    theRefreshToken = responseJSON["refresh_token"].Value<string>();
                    return true;
                }
            }
        }
        /// <summary>
        /// Appends the query string to the path with a single "?", so callers must pass it without
        /// one. Any path outside the two Drive v3 prefixes is rejected by throwing, and the host is
        /// fixed. For example, "/drive/v3/files" plus "pageSize=1000" becomes
        /// "/drive/v3/files?pageSize=1000" on the Google APIs host.
        /// </summary>
        public GoogleDriveRequest(string theEmailAddress, string theMethod, string thePath, string theQueryString, string theRefreshToken, string theOauthClientName) {
            if (theQueryString != null) {
                if (theQueryString.StartsWith("?")) {
                    throw new Exception("query string may not start with ?");
                }
                thePath += "?" + theQueryString;
            }
            if (!(thePath.StartsWith("/upload/drive/v3") || thePath.StartsWith("/drive/v3"))) {
                throw new Exception("path must begin with /upload/drive/v3 or /drive/v3");
            }
            uri = new Uri("https://www.googleapis.com" + thePath);
            emailAddress = theEmailAddress;
            method = theMethod;
            refreshToken = theRefreshToken;
            oauthClientName = theOauthClientName;
        }
        /// <summary>
        /// For a ready-made download URI. emailAddress stays null, so a revoked-grant error uses
        /// the message without an account name.
        /// </summary>
        public GoogleDriveRequest(Uri theDownloadUri, string theRefreshToken, string theOauthClientName) {
            uri = theDownloadUri;
            method = "GET";
            refreshToken = theRefreshToken;
            oauthClientName = theOauthClientName;
        }
        public GoogleDriveRequest(string theEmailAddress, string theMethod, Uri theUri, string theRefreshToken, string theOauthClientName) {
            uri = theUri;
            emailAddress = theEmailAddress;
            method = theMethod;
            refreshToken = theRefreshToken;
            oauthClientName = theOauthClientName;
        }
        /// <summary>
        /// Headers are stored and re-applied on every attempt; Dictionary.Add throws if the same
        /// name is set twice.
        /// </summary>
        public void SetRequestHeader(string theName, string theValue) {
            extraRequestHeaders.Add(theName, theValue);
        }
        public void SetTreatResumeIncompleteAsSuccess(bool theValue) {
            treatResumeIncompleteAsSuccess = theValue;
        }
        /// <summary>
        /// Case-insensitive lookup over the headers of the latest attempt that got an HTTP
        /// response. Returns null if the header is absent or no response has arrived yet.
        /// </summary>
        public string GetResponseHeaderForKey(string theKey) {
            foreach (KeyValuePair<string, string> pair in responseHeaders) {
                if (String.Equals(pair.Key, theKey, StringComparison.OrdinalIgnoreCase)) {
                    return pair.Value;
                }
            }
            return null;
        }
        /// <summary>
        /// The range is re-applied on each attempt and takes effect only when from is zero or more.
        /// </summary>
        public void AddRange(long from, long to) {
            rangeFrom = from;
            rangeTo = to;
        }
        /// <summary>
        /// Returns true once an attempt gets a 2xx status, or a 308 when allowed. The response
        /// stream then holds only that attempt's body, because it is emptied before each try. On
        /// false, error holds the last failure.
        /// </summary>
        public bool Execute(MemoryStream theRequestBody, long offset, long length, MemoryStream theResponseBody, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
            bool ret = false;

            // on errors, we retry.
            // we may also ask the OpDelegate if we should retry (if error is non-null)

            double googleBackoff = INITIAL_RETRY_SLEEP;
            int retryCount = 0;

            DateTime requestStartTime = DateTime.UtcNow;

            while (true) {
                bool tryAgain = false;
                bool sleepBeforeRetry = false;

                // always seek to 0 and setlength to 0:
                Streams.SetLengthAndPositionToZero(theResponseBody);

                if (ExecuteOnce(theRequestBody, offset, length, theResponseBody, theDTD, ref error)) {
                    ret = true;
                    break;
                }

                if (error.IsErrorWithDomainAndCode(GoogleDrive.GetErrorDomain(), -2)) {
                    // give up now.
                    break;
                }
                
                // Transient errors are retry candidates with a sleep. Unless one of the bypass
                // cases below applies, they still need the OpDelegate's consent.
                if (error.IsTransientError()) {
                    tryAgain = true;
                    sleepBeforeRetry = true;
                }

                // from the error reporting spec at https://developers.google.com/drive/v2/web/handle-errors ...
                bool slowDown = false;
                // Matched on the error's description text, case-insensitively, rather than on a
                // code.
                if (error.Description.Equals("Rate Limit Exceeded", StringComparison.InvariantCultureIgnoreCase)) {
                    slowDown = true;
                    tryAgain = true;
                    sleepBeforeRetry = true;
                }
                bool fetchAccessToken = false;
                // A 401 refreshes the token and stores it in the shared factory, so other requests
                // with this refresh token reuse it, and the retry follows without sleeping. If
                // refreshing fails, error now holds the refresh failure and the loop ends.
                if (error.IsErrorWithDomainAndCode(GoogleDrive.GetErrorDomain(), 401)) {
                    string newAccessToken = RequestAccessToken(ref error);
                    if (newAccessToken == null) {
                        log.Error("failed to get new access token: " + error.ToString());
                        break;
                    }
                    GoogleDriveFactory.SharedGoogleDriveFactory.GoogleDriveDidChangeAccessTokenForRefreshToken(newAccessToken, this.refreshToken);
                    tryAgain = true;
                    fetchAccessToken = true;
                }
                bool isServerErrorOrRateLimited = error.IsErrorWithDomainAndCode(GoogleDrive.GetErrorDomain(), 500) || error.IsErrorWithDomainAndCode(GoogleDrive.GetErrorDomain(), 429);
                bool isContentLengthMismatch = error.Code == -135;
                // Rate-limit text, 500, 429, -135 and a just-refreshed token all retry without
                // consulting the OpDelegate. Anything else retries only if tryAgain is set, an
                // OpDelegate exists and OpShouldContinue agrees. A 500 not marked transient
                // therefore retries at once with no sleep.
                if (!slowDown && !isServerErrorOrRateLimited && !isContentLengthMismatch && !fetchAccessToken) {
                    if (!tryAgain || theOD == null || !theOD.OpShouldContinue(ref error)) {
                        log.Error("request failed and no retry requested: " + this.method + " " + this.uri?.ToString() + ": " + error?.ToString());
                        break;
                    }
                }
                // Only Drive-domain errors count toward MAX_RETRIES. With the check below, the
                // seventh counted failure ends the loop.
                if (error.Domain.Equals(GoogleDrive.GetErrorDomain())) {
                    retryCount++;
                }
                if (retryCount > MAX_RETRIES) {
                    log.Error("retried " + retryCount.ToString() + " times; giving up: " + this.method + " " + this.uri?.ToString() + ": " + error?.ToString());
                    break;
                }

                bool isNetworkError = error.IsErrorWithDomainAndCode(HTTPConnection.GetErrorDomain(), -138);

                // Measured from the first attempt, so time spent sleeping counts toward the
                // 600-second cap.
                double requestingForSeconds = (DateTime.UtcNow - requestStartTime).TotalSeconds;
                // A network error (-138) skips the 600-second time cap, so it can only end through the
                // checks above.
                if (!isNetworkError && requestingForSeconds > MAX_RETRY_DURATION_SECONDS) {
                    log.Error("retried for " + requestingForSeconds.ToString() + " seconds; giving up: " + this.method + " " + this.uri?.ToString() + ": " + error?.ToString());
                    break;
                }

                // Trace: the sleeps are about 1, 2, 4, 8, 16 and 16 seconds, each plus up to one
                // random second. The doubled value is capped after the sleep, so 16 is reused once
                // reached.
                if (sleepBeforeRetry) {
                    // google recommends exponential backoff.  implement that here.
                    double sleepSecs = googleBackoff + new Random().NextDouble();    // add a random number of milliseconds between 0 and 1000 and between 0 and 1 second
                    log.Info("sleeping " + sleepSecs.ToString() + " seconds before retrying");
                    Thread.Sleep((int)(sleepSecs * 1000.0));                   // thread sleep takes milliseconds
                    googleBackoff *= RETRY_SLEEP_GROWTH_FACTOR;
                    if (googleBackoff > MAX_RETRY_SLEEP) {
                        googleBackoff = MAX_RETRY_SLEEP;
                    }
                }
                log.Info("retrying " + this.method + " " + this.uri?.ToString() + " (got error " + error?.ToString() + ")");
            }
            return ret;
        }
        public int getResponseCode() {
            return responseCode;
        }

        /// <summary>
        /// Performs one HTTP exchange. The response stream must be empty because the body is
        /// written into it directly, and Execute resets it before each call. Status 200 to 299
        /// counts as success, as does 308 when SetTreatResumeIncompleteAsSuccess(true) was called.
        /// Any other status becomes an FError built by GoogleDriveErrorResult from the body and
        /// Content-Type, which Execute then classifies.
        /// </summary>
        private bool ExecuteOnce(MemoryStream theRequestBody, long offset, long length, MemoryStream theResponseBody, DataTransferDelegate theDTD, ref FError error) {
            if (theResponseBody.Length > 0L || theResponseBody.Position > 0) {
                error = new FError(GoogleDrive.GetErrorDomain(), -1, "GoogleDriveRequest response stream length must be 0");
                return false;
            }
            HTTPConnection conn = new HTTPConnection(uri, method);
            DateTime now = DateTime.UtcNow;
            conn.SetRequestDateUtc(now);
            foreach (string key in extraRequestHeaders.Keys) {
                conn.SetRequestHeader(key, extraRequestHeaders[key]);
            }
            // The access token is shared per refresh token through GoogleDriveFactory. Only when
            // none is cached does this attempt fetch one and publish it.
            string accessToken = GoogleDriveFactory.SharedGoogleDriveFactory.GetGoogleDriveAccessTokenForRefreshToken(this.refreshToken);
            if (accessToken == null) {
                accessToken = RequestAccessToken(ref error);
                if (accessToken == null) {
                    return false;
                }
                GoogleDriveFactory.SharedGoogleDriveFactory.GoogleDriveDidChangeAccessTokenForRefreshToken(accessToken, this.refreshToken);
            }
            conn.SetRequestHeader("Authorization", "Bearer " + accessToken);
            if (rangeFrom >= 0L) {
                conn.AddRange(rangeFrom, rangeTo);
            }

            // A transport failure returns the HTTPConnection error as is, leaving responseCode and
            // responseHeaders from the previous response.
            if (!conn.ExecuteRequest(theRequestBody, offset, length, theResponseBody, theDTD, ref error)) {
                return false;
            }
            responseCode = conn.ResponseCode;
            responseHeaders = conn.ResponseHeaders;
            if ((responseCode >= 200 && responseCode <= 299) || (treatResumeIncompleteAsSuccess && responseCode == 308)) {
                log.Debug("HTTP " + responseCode.ToString() + "; returning response length=" + theResponseBody.Length.ToString());

                return true;
            }

            GoogleDriveErrorResult errorResult = new GoogleDriveErrorResult(method + " " + uri?.ToString(), theResponseBody.ToArray(), conn.GetResponseHeaderForKey("Content-Type"), responseCode);
            error = errorResult.Error;
            return false;
        }
        /// <summary>
        /// Trades refreshToken for a new access token at the token endpoint and returns it, or
        /// returns null with error set. A JSON body with error "invalid_grant" yields Drive-domain
        /// code -26, with a message naming emailAddress when it is known. Any other non-200 status
        /// yields an error whose code is the HTTP status, so a 500 here looks to Execute like a 500
        /// from the API.
        /// </summary>
        private string RequestAccessToken(ref FError error) {
            // On Google Drive, https://developers.google.com/accounts/docs/OAuth2WebServer#refresh
            // See https://developers.google.com/accounts/docs/OAuth2InstalledApp#refresh

            log.Debug("requesting access token");

            Dictionary<string, string> nameValuePairs = new Dictionary<string, string>();

            if(oauthClientName != null && oauthClientName.Equals(GOOGLE_CLIENT_ID_WEB_JULY_2024)) {
                nameValuePairs.Add("client_id", Strings.ArqDecodedString(GoogleConstants.GoogleDriveClientIdWebJuly2024));
                nameValuePairs.Add("client_secret", Strings.ArqDecodedString(EncodedSecrets.GoogleDriveClientSecretWebJuly2024));
            }
            else {
                nameValuePairs.Add("client_id", Strings.ArqDecodedString(GoogleConstants.GoogleDriveClientId));
                nameValuePairs.Add("client_secret", Strings.ArqDecodedString(EncodedSecrets.GoogleDriveClientSecret));
            }
            nameValuePairs.Add("refresh_token", refreshToken);
            nameValuePairs.Add("grant_type", "refresh_token");
            string postString = Strings.WWWFormURLEncodedString(nameValuePairs);

            using (MemoryStream requestStream = new MemoryStream(Encoding.UTF8.GetBytes(postString))) {
                Uri tokenUri = new Uri("https://accounts.google.com/o/oauth2/token");
                HTTPConnection httpConnection = new HTTPConnection(tokenUri, "POST");
                DateTime now = DateTime.UtcNow;
                httpConnection.SetRequestHostHeader();
                httpConnection.SetRequestDateUtc(now);
                httpConnection.SetRequestHeader("Content-Type", "application/x-www-form-urlencoded");
                using (MemoryStream responseStream = new MemoryStream()) {
                    if (!httpConnection.ExecuteRequest(requestStream, 0L, requestStream.Length, responseStream, null, ref error)) {
                        return null;
                    }
                    if (httpConnection.ResponseCode != 200) {
                        // The body is parsed only when the Content-Type is JSON. A parse failure
                        // is logged and falls through to the generic HTTP-status error below.
                        if (httpConnection.GetResponseHeaderForKey("Content-Type") != null && httpConnection.GetResponseHeaderForKey("Content-Type").StartsWith("application/json")) {
                            JToken responseJSON = null;
                            try {
                                string respStr = Encoding.UTF8.GetString(responseStream.ToArray());
                                log.Debug("request-access-token returned response code " + httpConnection.ResponseCode.ToString() + ", response body: " + respStr);
                                responseJSON = JToken.Parse(respStr);

                                string errString = responseJSON.Value<string>("error");
                                if (errString != null && errString.Equals("invalid_grant")) {
                                    string errorMessage = "Arq Access to this Google Drive account was revoked";
                                    if (this.emailAddress != null) {
                                        errorMessage = "Arq access to Google Drive account '" + this.emailAddress + "' was revoked";
                                    }
                                    error = new FError(GoogleDrive.GetErrorDomain(), -26, errorMessage);
                                    return null;
                                }
                            }
                            catch (Exception ex) {
                                log.Debug("exception in GoogleDriveRequest.RequestAccessToken: " + ex.Message + "; " + ex.StackTrace);
                                log.Info("error parsing json error response: " + ex?.ToString());
                            }
                        }
                        error = new FError(GoogleDrive.GetErrorDomain(), httpConnection.ResponseCode, "Google Drive refresh_token HTTP error " + httpConnection.ResponseCode.ToString());
                        return null;
                    }
                    string responseString = Encoding.UTF8.GetString(responseStream.ToArray());

                    try {
                        // A 200 body that isn't valid JSON lands in the catch and becomes code -1.
                        JToken responseJSON = JToken.Parse(responseString);
                        string accessToken = responseJSON["access_token"].Value<string>();
                        // expires_in is only logged and expiry isn't tracked here, so an expired
                        // token surfaces as a 401 that makes Execute fetch a new one.
                        log.Debug("accessToken expires in " + responseJSON["expires_in"]?.ToString());

                        return accessToken;
                    }
                    catch (Exception ex) {
                        log.Debug("exception parsing Google Drive request-access-token response: " + ex.Message + " -- response body: " + responseString);
                        error = new FError(GoogleDrive.GetErrorDomain(), -1, "failed to parse request-access-token output: " + ex.Message);
                        return null;
                    }
                }
            }
        }
    }
}
