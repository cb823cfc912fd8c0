/*
 * Makes one Amazon Drive call through HTTPConnection, authorised with an access token that
 * ExecuteOnce gets from AccessToken. AccessToken reads the token from the process-wide
 * AccessTokenCache, keyed by refresh token. On a miss it posts the refresh token to the token
 * endpoint and caches the new token with its expiry. Execute repeats ExecuteOnce, clearing the
 * response stream before each attempt. It decides after each failure whether to renew the token,
 * sleep and retry, or give up. Token endpoint failures are reported in the same domain with that
 * endpoint's status, so they go through the same retry rules as the call itself.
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
    /// One Amazon Drive API call with an OAuth access token obtained from the refresh token and
    /// shared through AccessTokenCache. Execute returns true on a 2xx status. A 404 becomes code
    /// -2; any other status becomes an error whose code is the status, with the reply's "code",
    /// "message" and "info.nodeId" in its UserInfo. A 401 drops the cached token and tries once
    /// more with a new one; server errors and dropped connections are retried with a growing
    /// sleep while theOD lets the operation continue.
    /// </summary>
    public class AmazonDriveRequest {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const string TOKEN_URL = "https://api.amazon.com/auth/o2/token";
        /// <summary>
        /// The sleep doubles from 1 s and is capped at 16 s: 1, 2, 4, 8, 16 and 16 seconds. That is
        /// 47 s over the most attempts allowed.
        /// </summary>
        private const int INITIAL_RETRY_SLEEP_MILLIS = 1000;
        private const int MAX_RETRY_SLEEP_MILLIS = 16000;
        /// <summary>
        /// The retry check runs after each failed attempt, and it gives up once retries reaches 6,
        /// so there are at most seven attempts. The 401 renewal also uses one of these, because its
        /// continue advances retries.
        /// </summary>
        private const int MAX_RETRIES = 6;

        private string _method;
        private Uri _uri;
        private string _refreshToken;
        private Dictionary<string, string> _headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// -1 in both range fields means no Range is asked for; AddRange replaces any earlier
        /// range.
        /// </summary>
        private long _rangeFrom = -1;
        private long _rangeTo = -1;

        public AmazonDriveRequest(string theMethod, Uri theURI, string theRefreshToken) {
            _method = theMethod;
            _uri = theURI;
            _refreshToken = theRefreshToken;
        }

        public void SetRequestHeader(string theName, string theValue) {
            _headers[theName] = theValue;
        }

        /// <summary>
        /// Asks for bytes theFrom to theTo, both inclusive.
        /// </summary>
        public void AddRange(long theFrom, long theTo) {
            _rangeFrom = theFrom;
            _rangeTo = theTo;
        }

        public bool Execute(MemoryStream theRequestBody, long theOffset, long theLength, MemoryStream theResponseBody, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
            int sleepMillis = INITIAL_RETRY_SLEEP_MILLIS;
            bool renewedToken = false;
            for (int retries = 0; ; retries++) {
                // Emptying the stream keeps bytes from a failed attempt out of the next reply. It
                // also means the error body that ExecuteOnce parses belongs to this attempt only.
                Streams.SetLengthAndPositionToZero(theResponseBody);
                if (ExecuteOnce(theRequestBody, theOffset, theLength, theResponseBody, theDTD, theOD, ref error)) {
                    return true;
                }
                // The renewal happens at most once per Execute. A second 401 falls through to the
                // retry rules, where 401 doesn't count as a server error.
                if (error.IsErrorWithDomainAndCode(AmazonDriveConstants.ErrorDomain, 401) && !renewedToken) {
                    // Hands the cache a null token for this refresh token, expiring now. The loop
                    // then tries again at once, with no sleep.
                    AccessTokenCache.Shared.DidChangeAccessToken(null, _refreshToken, DateTime.UtcNow);
                    renewedToken = true;
                    continue;
                }
                // Only 429 and codes of 500 or more in this domain are retried as server errors.
                // The -2 used for 404 and other 4xx codes end the call unless the error is also a
                // connection reset or transient.
                bool serverError = error.Domain == AmazonDriveConstants.ErrorDomain && (error.Code == 429 || error.Code >= 500);
                bool retry = serverError || error.IsConnectionResetError() || error.IsTransientError();
                // OpShouldContinue can stop the retries, and it may replace error with its own
                // reason.
                if (!retry || retries >= MAX_RETRIES || (theOD != null && !theOD.OpShouldContinue(ref error))) {
                    return false;
                }
                if (theDTD != null) {
                    // Tells the transfer delegate that the next attempt starts the transfer over.
                    theDTD.DataTransferDidRestart();
                }
                log.Info("sleeping " + sleepMillis + " ms before retrying " + _method + " " + _uri.GetLeftPart(UriPartial.Path) + " (got error " + error + ")");
                Thread.Sleep(sleepMillis);
                sleepMillis = Math.Min(sleepMillis * 2, MAX_RETRY_SLEEP_MILLIS);
            }
        }

        private bool ExecuteOnce(MemoryStream theRequestBody, long theOffset, long theLength, MemoryStream theResponseBody, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
            string accessToken = AccessToken(ref error);
            if (accessToken == null) {
                return false;
            }
            HTTPConnection conn = new HTTPConnection(_uri, _method);
            foreach (KeyValuePair<string, string> header in _headers) {
                conn.SetRequestHeader(header.Key, header.Value);
            }
            // The Authorization header is set after the caller's headers, with the token for this
            // attempt.
            conn.SetRequestHeader("Authorization", "Bearer " + accessToken);
            // A Range is sent only after AddRange has been called.
            if (_rangeFrom >= 0) {
                conn.AddRange(_rangeFrom, _rangeTo);
            }
            log.Debug("AmazonDriveRequest " + _method + " " + _uri.GetLeftPart(UriPartial.Path));
            // False here is a failure before any status was received, and error comes from
            // HTTPConnection.
            if (!conn.ExecuteRequest(theRequestBody, theOffset, theLength, theResponseBody, theDTD, ref error)) {
                return false;
            }
            int status = conn.ResponseCode;
            if (status >= 200 && status <= 299) {
                return true;
            }
            // A 404 is given code -2, which is outside the HTTP status codes, and it carries no
            // UserInfo.
            if (status == 404) {
                error = new FError(AmazonDriveConstants.ErrorDomain, -2, _uri.GetLeftPart(UriPartial.Path) + " not found");
                return false;
            }
            UserInfo userInfo = new UserInfo();
            userInfo.Put("HTTPStatusCode", status);
            // If the body isn't JSON or has no message, the error text stays as, for example,
            // "HTTP 409".
            string message = "HTTP " + status;
            try {
                // e.g. {"code": "NAME_ALREADY_EXISTS", "message": "...", "info": {"nodeId": "..."}}
                JObject json = JObject.Parse(Encoding.UTF8.GetString(theResponseBody.ToArray()));
                string code = (string)json["code"];
                if (code != null) {
                    userInfo.Put("code", code);
                }
                string serviceMessage = (string)json["message"];
                if (serviceMessage != null) {
                    message = serviceMessage;
                }
                // Reads the nested nodeId, which is present in replies such as a name conflict.
                string nodeId = (string)json.SelectToken("info.nodeId");
                if (nodeId != null) {
                    userInfo.Put("nodeId", nodeId);
                }
            } catch (Exception e) {
                log.Debug("Amazon Drive error response is not JSON: " + e.Message);
            }
            // GetLeftPart(UriPartial.Path) drops the query, so filters and page tokens are left
            // out of the message.
            error = new FError(AmazonDriveConstants.ErrorDomain, status, _method + " " + _uri.GetLeftPart(UriPartial.Path) + ": " + message, userInfo);
            return false;
        }

        /// <summary>
        /// The cached access token for the refresh token, or a new one from the token endpoint.
        /// </summary>
        private string AccessToken(ref FError error) {
            // A cache hit skips the token request completely.
            string accessToken = AccessTokenCache.Shared.AccessTokenForRefreshToken(_refreshToken);
            if (accessToken != null) {
                return accessToken;
            }
            // The form body sends the refresh token with the client id and secret.
            string body = Strings.WWWFormURLEncodedString(new Dictionary<string, string> {
                { "grant_type", "refresh_token" },
                { "refresh_token", _refreshToken },
                { "client_id", AmazonDriveConstants.ClientId },
                { "client_secret", AmazonDriveConstants.ClientSecret }
            });
            HTTPConnection conn = new HTTPConnection(new Uri(TOKEN_URL), "POST");
            conn.SetRequestHeader("Content-Type", "application/x-www-form-urlencoded");
            using (MemoryStream requestBody = new MemoryStream(Encoding.UTF8.GetBytes(body)))
            using (MemoryStream responseBody = new MemoryStream()) {
                if (!conn.ExecuteRequest(requestBody, 0, requestBody.Length, responseBody, null, ref error)) {
                    return null;
                }
                // Only 200 counts as success for the token request. The message prefers
                // error_description, then error, then "HTTP " with the status.
                if (conn.ResponseCode != 200) {
                    string message = "HTTP " + conn.ResponseCode;
                    try {
                        JObject errorJSON = JObject.Parse(Encoding.UTF8.GetString(responseBody.ToArray()));
                        message = (string)errorJSON["error_description"] ?? (string)errorJSON["error"] ?? message;
                    } catch (Exception e) {
                        log.Debug("token error response is not JSON: " + e.Message);
                    }
                    // The code is the token endpoint's status. A 429 or 5xx there is retried by
                    // Execute, and a 401 triggers the single renewal.
                    error = new FError(AmazonDriveConstants.ErrorDomain, conn.ResponseCode, "failed to get Amazon Drive access token: " + message);
                    return null;
                }
                try {
                    JObject json = JObject.Parse(Encoding.UTF8.GetString(responseBody.ToArray()));
                    accessToken = (string)json["access_token"];
                    // When expires_in is missing, the token is taken to last 3600 s. A non-numeric
                    // expires_in throws and ends as an invalid token response.
                    double expiresIn = json["expires_in"] != null ? (double)json["expires_in"] : 3600;
                    if (accessToken == null) {
                        error = new FError(AmazonDriveConstants.ErrorDomain, -1, "token response has no access_token");
                        return null;
                    }
                    // The token is cached with an absolute expiry of now plus expires_in seconds,
                    // under this refresh token.
                    AccessTokenCache.Shared.DidChangeAccessToken(accessToken, _refreshToken, DateTime.UtcNow.AddSeconds(expiresIn));
                    return accessToken;
                } catch (Exception e) {
                    error = new FError(AmazonDriveConstants.ErrorDomain, -1, "invalid token response: " + e.Message);
                    return null;
                }
            }
        }
    }
}
