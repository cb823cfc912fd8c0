/*
 * Sends one Microsoft Graph HTTP request with OAuth access tokens and automatic retries. A request
 * is created through New, optionally given extra headers or a byte range, and then run with
 * Execute. Execute calls ExecuteOnce in a loop and, after each error, decides whether to retry,
 * whether to back off, or whether to give up. ExecuteOnce uses the access token cached by the
 * MSGraphDelegate and calls RequestAccessToken when none is cached. It sends the token either in
 * an Authorization header or in the query string. RequestAccessToken exchanges the stored refresh
 * token for a new access token, and each new token is handed back to the delegate for caching.
 */
using System;
using log4net;
using System.IO;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
    public class MSGraphRequest
    {
        /// <summary>
        /// The string form escapes the path and appends the query. It returns null with error code
        /// -1 if the query starts with "?" or if the path doesn't start with "/".
        /// </summary>
        public static MSGraphRequest New(string theMethod, string theRootURLString, string thePath, string theQueryString, string theRefreshToken, bool theAddAccessTokenToQueryString, ref FError error)
        {
            return new MSGraphRequest().Init(theMethod, theRootURLString, thePath, theQueryString, theRefreshToken, theAddAccessTokenToQueryString, ref error);
        }

        public static MSGraphRequest New(string theMethod, Uri theUri, string theRefreshToken, bool theAddAccessTokenToQueryString)
        {
            return new MSGraphRequest().Init(theMethod, theUri, theRefreshToken, theAddAccessTokenToQueryString);
        }

        public void SetRequestHeader(string theName, string theValue)
        {
            // Removing before adding lets a later call replace an earlier value for the same name.
            // Remove does nothing when the name is absent.
            _extraRequestHeaders.Remove(theName);
            _extraRequestHeaders.Add(theName, theValue);
        }

        public void AddRange(long from, long to)
        {
            // A Range is sent only when from is 0 or more; the default of -1 for _rangeFrom means
            // no Range at all.
            this._rangeFrom = from;
            this._rangeTo = to;
        }

        /// <summary>
        /// Returns true once an attempt gets a 2xx response. Otherwise it returns false and sets
        /// error to the last attempt's error, which may be a token-refresh error rather than the
        /// HTTP error that led to the refresh.
        /// </summary>
        public bool Execute(MemoryStream theRequestBody, long offset, long length, MemoryStream theResponseBody, MSGraphDelegate theMSGraphDelegate, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error)
        {
            bool success = false;

            // sleep a few times if need be
            // retry up to 6 times, like the .Net client does
            double sleepSeconds = MSGraphRequest.INITIAL_RETRY_SLEEP;
            Random rng = new Random();
            int nRetries = 0;
            FError err = null;
            while (true)
            {
                bool retry = false;
                bool sleepBetweenRetries = false;

                // The response body is reset before every attempt. ExecuteOnce rejects a non-empty
                // stream, and the reset also stops a failed attempt's body from mixing into the
                // next one.
                Streams.SetLengthAndPositionToZero(theResponseBody);
                if (this.ExecuteOnce(theRequestBody, offset, length, theResponseBody, theMSGraphDelegate, theDTD, ref err))
                {
                    success = true;
                    break;
                }

                // Code -2 ends the loop at once with no retry. The folder lister treats this code
                // as an empty page.
                if(err.IsErrorWithDomainAndCode(MSGraph.ErrorDomain, -2))
                {
                    break;
                }

                // retry for network timeouts
                if (err.IsTransientError())
                {
                    // Only transient errors lead to a sleep before the retry. The other retryable
                    // cases below retry immediately.
                    retry = true;
                    sleepBetweenRetries = true;
                }

                // refresh accessToken for 401 (auth failure)
                bool didRefreshToken = false;
                // A 401 triggers a token refresh and an immediate retry. The delegate stores the
                // new token, so the next ExecuteOnce picks it up. If the refresh fails, err now
                // holds the refresh error, for example -26, and the loop ends.
                if (err.IsErrorWithDomainAndCode(MSGraph.ErrorDomain, 401))
                {
                    string refreshedAccessToken = this.RequestAccessToken(ref err);
                    if (refreshedAccessToken == null)
                    {
                        log.Error("failed to get new access token: " + err.Description);
                        break;
                    }
                    else
                    {
                        theMSGraphDelegate.MSGraphDidChangeAccessTokenForRefreshToken(refreshedAccessToken, this._refreshToken);
                        retry = true;
                        didRefreshToken = true;
                    }
                }

                // retry for Internal Server Error and Too Many Requests
                bool retryableErrorCode = err.IsErrorWithDomainAndCode(MSGraph.ErrorDomain, 500)
                || err.IsErrorWithDomainAndCode(MSGraph.ErrorDomain, 429);
                // retry for content length mismatch
                bool badResponseFileTransfer = (err.Code == -135);
                // Any other error continues only if it was transient, an OpDelegate exists, and
                // OpShouldContinue agrees. OpShouldContinue receives err by reference and may
                // change it.
                if (!retryableErrorCode && !didRefreshToken && !badResponseFileTransfer)
                {
                    if (!retry || theOD == null || !theOD.OpShouldContinue(ref err))
                    {
                        log.Error("request failed and no retry requested: " + this._method + " " + this._uri?.ToString() + ": " + err?.ToString());
                        break;
                    }
                }

                // One counter covers every kind of retry. With MAX_RETRIES at 6, the request is
                // attempted at most seven times.
                nRetries++;
                if (nRetries > MSGraphRequest.MAX_RETRIES)
                {
                    log.Error("retried " + nRetries.ToString() + " times; giving up: " + this._method + " " + this._uri?.ToString() + ": " + err?.ToString());
                    break;
                }

                if (sleepBetweenRetries)
                {
                    // The base sleep grows 1, 2, 4, 8, 16, 16 seconds, doubling and then capping
                    // at 16. A random fraction in [0,1) is added each time, so the first sleep
                    // lasts between 1 and 2 seconds.
                    double rn = sleepSeconds + rng.NextDouble();
                    log.Info("sleeping " + rn.ToString() + " seconds before retrying");
                    Thread.Sleep((int)(rn * 1000));
                    sleepSeconds = sleepSeconds * MSGraphRequest.RETRY_SLEEP_GROWTH_FACTOR;
                    if (sleepSeconds > MSGraphRequest.MAX_RETRY_SLEEP)
                    {
                        sleepSeconds = MSGraphRequest.MAX_RETRY_SLEEP;
                    }
                }

                log.Info("retrying " + this._method + " " + this._uri?.ToString() + " (got error " + err.ToString() + ")");
            }

            if (!success)
            {
                error = err;
            }

            return success;
        }

        // Private


        private MSGraphRequest()
        {
        }

        private MSGraphRequest Init(string theMethod, string theRootURLString, string thePath, string theQueryString, string theRefreshToken, bool theAddAccessTokenToQueryString, ref FError error)
        {
            // The path is escaped the same way the folder lister does it. The query string is
            // appended after escaping, so its "?" and "&" stay delimiters. For example,
            // "/me/drive/root:/a#b:" with "top=10" gives ".../a%23b:?top=10".
            string path = System.Uri.EscapeUriString(thePath).Replace("#", "%23").Replace("?", "%3F");
            if (theQueryString != null)
            {
                if (theQueryString.StartsWith("?"))
                {
                    error = new FError(MSGraph.ErrorDomain, -1, "query string may not begin with a ?");
                    return null;
                }
                path += "?" + theQueryString;
            }

            // This check runs on the escaped path. theRootURLString is simply joined in front of
            // the path.
            if (!path.StartsWith("/"))
            {
                error = new FError(MSGraph.ErrorDomain, -1, "path must begin with /");
                return null;
            }
            string fullUrlString = theRootURLString + path;

            return this.Init(theMethod, new Uri(fullUrlString), theRefreshToken, theAddAccessTokenToQueryString);
        }

        private MSGraphRequest Init(string theMethod, Uri theUri, string theRefreshToken, bool theAddAccessTokenToQueryString)
        {
            this._method = theMethod;
            this._uri = theUri;
            this._refreshToken = theRefreshToken;
            this._addAccessTokenToQueryString = theAddAccessTokenToQueryString;

            return this;
        }

        /// <summary>
        /// Makes a single HTTP attempt with no retries. Any non-2xx status or transport failure
        /// comes back as false with error set.
        /// </summary>
        private bool ExecuteOnce(MemoryStream theRequestBody, long offset, long length, MemoryStream theResponseBody, MSGraphDelegate theMSGraphDelegate, DataTransferDelegate theDTD, ref FError error)
        {
            if (theResponseBody.Length > 0 || theResponseBody.Position > 0)
            {
                error = new FError(MSGraphConstants.ErrorDomain, -1, "MSGraphRequest response stream length must be 0");
                return false;
            }

            // get an access token
            string accessToken = theMSGraphDelegate.MSGraphAccessTokenForRefreshToken(this._refreshToken);
            // With no cached token, one is fetched and given to the delegate, so later attempts
            // reuse it instead of refreshing again.
            if (accessToken == null)
            {
                accessToken = this.RequestAccessToken(ref error);
                if (accessToken == null)
                {
                    return false;
                }
                theMSGraphDelegate.MSGraphDidChangeAccessTokenForRefreshToken(accessToken, this._refreshToken);
            }

            Uri uri = this._uri;
            // In query-string mode, access_token is appended with "?" or "&" depending on whether
            // a query already exists. For example, ".../children?top=1000" gets
            // "&access_token=...". In this mode no Authorization header is sent.
            if (this._addAccessTokenToQueryString && accessToken != null)
            {
                string accessTokenEncoded = HttpUtility.UrlEncode(accessToken);
                string s = this._uri.ToString();
                if (uri.Query.Length == 0)
                {
                    s += "?access_token=" + accessTokenEncoded;
                }
                else
                {
                    s += "&access_token=" + accessTokenEncoded;
                }
                uri = new Uri(s);
            }

            HTTPConnection conn = new HTTPConnection(uri, this._method);
            DateTime dt = DateTime.UtcNow;
            conn.SetRequestDateUtc(dt);

            if (!this._addAccessTokenToQueryString)
            {
                conn.SetRequestHeader("Authorization", "Bearer " + accessToken);
            }

            if(theRequestBody != null)
            {
                // Content-Length comes from the length argument, not from the stream's size,
                // matching the offset and length passed to ExecuteRequest.
                conn.SetRequestHeader("Content-Length", length.ToString());
            }

            foreach (string name in this._extraRequestHeaders.Keys)
            {
                conn.SetRequestHeader(name, this._extraRequestHeaders[name]);
            }

            if (this._rangeFrom >= 0)
            {
                conn.AddRange(this._rangeFrom, this._rangeTo);
            }

            // set client-request-id
            // https://docs.microsoft.com/en-us/graph/errors#troubleshooting-using-client-request-id-server-request-id-and-timestamp
            string uuid = Strings.StringWithRandomUUID().ToLower();
            conn.SetRequestHeader("client-request-id", uuid);
            log.Debug("client-request-id: " + uuid);

            log.Debug(this._method + " " + this._uri.ToString());

            // On a transport failure, ExecuteRequest's error is returned as it is, and
            // _responseCode keeps its earlier value.
            if (!conn.ExecuteRequest(theRequestBody, offset, length, theResponseBody, theDTD, ref error))
            {
                return false;
            }
            this._responseCode = conn.ResponseCode;
            log.Debug("request-id: " + conn.GetResponseHeaderForKey("request-id"));
            log.Debug("timestamp: " + conn.GetResponseHeaderForKey("timestamp"));
            log.Debug("x-ms-ags-diagnostic: " + conn.GetResponseHeaderForKey("x-ms-ags-diagnostic"));

            if (this._responseCode >= 200 && this._responseCode <= 299)
            {
                log.Debug("HTTP " + this._responseCode.ToString() + "; returning response length=" + theResponseBody.Length.ToString());
                return true;
            }

            // A non-2xx response becomes an FError built from the status, headers and body.
            // Execute then checks that error for 401, 429, 500 and -135.
            MSGraphErrorResult odr = new MSGraphErrorResult(this._method + " " + this._uri?.ToString(), conn, theResponseBody, conn.GetResponseHeaderForKey("Content-Type"), this._responseCode);
            error = odr.Error;
            return false;
        }

        /// <summary>
        /// Performs an OAuth 2.0 refresh_token grant as a form-encoded POST. The client id and
        /// secret are decoded when the call is made. Returns the access token, or null with error
        /// set.
        /// </summary>
        private string RequestAccessToken(ref FError error)
        {
            string f = Strings.WWWFormURLEncodedString(new Dictionary<string, string>
            {
                {"client_id", Strings.ArqDecodedString(MSGraphConstants.ClientId)},
                {"client_secret", Strings.ArqDecodedString(EncodedSecrets.MSGraphClientSecret)},
                {"redirect_uri", "https://store.vendor.example/oauth"},
                {"refresh_token", this._refreshToken},
                {"grant_type", "refresh_token"}
            });

            byte[] requestBodyBytes = Encoding.UTF8.GetBytes(f);

            HTTPConnection conn = new HTTPConnection(new Uri("https://login.microsoftonline.com/common/oauth2/v2.0/token"), "POST");
            conn.ReadWriteTimeoutMillis = MSGraphRequest.TIMEOUT_MILLIS;
            
            DateTime dt = DateTime.UtcNow;
            conn.SetRequestHostHeader();
            conn.SetRequestDateUtc(dt);
            conn.SetRequestHeader("Content-Type", "application/x-www-form-urlencoded");

            using (MemoryStream requestInputStream = new MemoryStream(requestBodyBytes))
            {
                using (MemoryStream outputStream = new MemoryStream())
                {
                    if (!conn.ExecuteRequest(requestInputStream, 0, requestInputStream.Length, outputStream, null, ref error))
                    {
                        return null;
                    }

                    // For a non-200 response, a JSON error of "invalid_grant" becomes code -26.
                    // Any other error, or a body that can't be parsed, falls through to an error
                    // whose code is the HTTP status.
                    if (conn.ResponseCode != (int)HttpStatusCode.OK)
                    {
                        if (conn.GetResponseHeaderForKey("Content-Type") != null && conn.GetResponseHeaderForKey("Content-Type").StartsWith("application/json"))
                        {
                            try
                            {
                                JToken responseJSON = JToken.Parse(Encoding.UTF8.GetString(outputStream.ToArray()));
                                string errString = responseJSON["error"].Value<string>();
                                if (errString.Equals("invalid_grant"))
                                {
                                    string errDesc = "Arq Access to this Microsoft account was revoked";
                                    error = new FError(MSGraph.ErrorDomain, -26, errDesc);
                                    return null;
                                }
                            }
                            catch (Exception ex)
                            {
                                log.Debug("exception in OneDrive.RequestAccessToken: " + ex.Message + "; " + ex.StackTrace);
                                log.Info("error parsing json error response: " + ex);
                            }
                        }
                        error = new FError(MSGraph.ErrorDomain, conn.ResponseCode, "OneDrive refresh_token HTTP error " + conn.ResponseCode.ToString());
                        return null;
                    }

                    // Exceptions from this parse, or from a missing "access_token" field, are not
                    // caught inside this method. expires_in is only logged and is not stored.
                    JToken res = JToken.Parse(Encoding.UTF8.GetString(outputStream.ToArray()));
                    string accessToken = res["access_token"].Value<string>();
                    log.Debug("accessToken expires in " + res["expires_in"]?.ToString());
                    return accessToken;
                }
            }
        }

        /// <summary>
        /// Token requests get a two-minute read/write timeout. Backoff starts at 1 second, doubles
        /// up to a cap of 16 seconds, and allows at most 6 retries.
        /// </summary>
        private const int TIMEOUT_MILLIS = (2 * 60 * 1000);
        private const double INITIAL_RETRY_SLEEP = 1.0;
        private const double RETRY_SLEEP_GROWTH_FACTOR = 2.0;
        private const double MAX_RETRY_SLEEP = 16.0;
        private const int MAX_RETRIES = 6;

        private string _method;
        private Uri _uri;
        /// <summary>
        /// -1 means no Range header; AddRange replaces it with the caller's starting offset.
        /// </summary>
        private long _rangeFrom = -1;
        private long _rangeTo;
        private Dictionary<string,string> _extraRequestHeaders = new Dictionary<string,string>();
        private Dictionary<string, string> _responseHeaders = new Dictionary<string, string>();
        private string _refreshToken;
        private bool _addAccessTokenToQueryString;
        /// <summary>
        /// Holds the status of the most recent attempt that received a response.
        /// </summary>
        private int _responseCode;

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    }
}
