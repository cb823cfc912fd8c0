/*
 * Gets OAuth2 access tokens for Google Cloud Storage in two ways. One class trades a stored
 * refresh token and client credentials at Google's token endpoint. The other builds credentials
 * from a service-account JSON key through Google.Apis.Auth. Both store tokens in the shared
 * GoogleCloudStorageFactory cache, keyed by the refresh token or by the private key PEM. Callers
 * normally use NewOrExistingAccessToken, which returns the cached token until the factory says it
 * needs a refresh, then calls NewAccessToken and falls back to the still-live cached token if the
 * refresh fails. Failures return null and set the ref FError argument.
 */
using System;
using System.Text;
using System.Reflection;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Newtonsoft.Json.Linq;
using Google.Apis.Auth.OAuth2;

namespace Selrinor
{
    /// <summary>
    /// Holds the client id, client secret and refresh token given at construction. Every request
    /// sends all three, and the refresh token is also the key for this generator's entry in the
    /// shared factory cache.
    /// </summary>
    public class GoogleRefreshTokenAccessTokenGenerator : GoogleAccessTokenGenerator
    {
        /// <summary>
        /// Backoff schedule: the base sleep starts at 1 s, doubles after each retry and is capped
        /// at 16 s. Successive bases are therefore 1, 2, 4, 8, 16, 16, and each sleep adds up to 1
        /// s of random jitter.
        /// </summary>
        private const double INITIAL_RETRY_SLEEP = 1.0;
        private const double RETRY_SLEEP_GROWTH_FACTOR = 2.0;
        private const double MAX_RETRY_SLEEP = 16.0;
        /// <summary>
        /// Only Google Cloud Storage domain errors count toward this limit. The loop stops when the
        /// count goes past 6, so such errors allow at most 7 requests and 6 sleeps, about 47 s of
        /// base sleep.
        /// </summary>
        private const int MAX_RETRIES = 6;
        // Caps total time spent inside the retry loop, except for network errors.
        private const double MAX_RETRY_DURATION_SECONDS = 600.0;
        private string _refreshToken;
        private string _clientId;
        private string _clientSecret;

        public GoogleRefreshTokenAccessTokenGenerator(string theRefreshToken, string theClientId, string theClientSecret)
        {
            _refreshToken = theRefreshToken;
            _clientId = theClientId;
            _clientSecret = theClientSecret;

        }   // GoogleRefreshTokenAccessTokenGenerator

        /// <summary>
        /// Returns the cached token for this refresh token while the factory says it needs no
        /// refresh. Otherwise it fetches a new one, and if that fails it keeps using the cached
        /// token as long as its known expiry is still ahead. The caller's error is set only when
        /// null is returned.
        /// </summary>
        public string NewOrExistingAccessToken(OpDelegate theOD, ref FError error)
        {
            GoogleCloudStorageFactory lFactory = GoogleCloudStorageFactory.SharedGoogleCloudStorageFactory;
            DateTime? lExpirationUTC;
            string lExistingToken = lFactory.GetGoogleCloudStorageAccessTokenForRefreshToken(_refreshToken, out lExpirationUTC);
            if (lExistingToken == null)
            {
                return this.NewAccessToken(theOD, ref error);
            }

            // An unknown expiry counts as 0 seconds left, so a failed refresh below will not fall
            // back to the cached token.
            double lSecsRemaining = lExpirationUTC.HasValue
                ? (lExpirationUTC.Value - DateTime.UtcNow).TotalSeconds
                : 0.0;

            if (!lFactory.AccessTokenNeedsRefresh(lExpirationUTC))
            {
                log.Debug("using cached access token; expires in " + ((long)lSecsRemaining).ToString() + " seconds");
                return lExistingToken;
            }

            // Proactively refresh before the cached token expires.
            log.Debug("cached access token expires in " + ((long)lSecsRemaining).ToString()
                + " seconds; refreshing before use");
            // A separate error slot keeps a refresh failure from reaching the caller while the
            // cached token is still usable.
            FError lRefreshError = null;
            string lNewToken = NewAccessToken(theOD, ref lRefreshError);
            if (lNewToken != null)
            {
                return lNewToken;
            }

            // do not propagate the error unnecessarily; use existing token as long as it's alive
            if (lSecsRemaining > 0.0)
            {
                log.Warn("failed to refresh access token (" + lRefreshError?.ToString() + "); using cached "
                    + "token that expires in " + ((long)lSecsRemaining).ToString() + " seconds");
                return lExistingToken;
            }
            // The cached token has expired or its expiry is unknown, so the refresh failure goes
            // back to the caller.
            error = lRefreshError;
            return null;
        }   // NewOrExistingAccessToken

        /// <summary>
        /// Requests a token in a loop until it succeeds or a stop rule fires. On success it stores
        /// the token and its expiry in the shared factory cache under this refresh token. On
        /// failure it copies the last error to the caller's error and returns null.
        /// </summary>
        public string NewAccessToken(OpDelegate theOD, ref FError error)
        {
            log.Debug("requesting access token");
            string lAccessToken = null;
            DateTime? lExpirationUTC = null;
            double lSleepSeconds = INITIAL_RETRY_SLEEP;
            int lNumRetries = 0;
            FError lError = null;
            DateTime lStartedAtUtc = DateTime.UtcNow;
            for (;;)
            {
                lAccessToken = this.RequestAccessToken(out lExpirationUTC, ref lError);
                if (lAccessToken != null)
                {
                    break;
                }

                bool lShouldRetry = false;
                if (lError.IsTransientError())
                {
                    lShouldRetry = true;
                }
                // HTTP 500 and 429 in the Google Cloud Storage domain, and the
                // lContentLengthMismatch code, are retried whatever IsTransientError says, without
                // asking the delegate.
                bool lServerError = lError.IsErrorWithDomainAndCode(GoogleCloudStorage.GetErrorDomain(), 500)
                    || lError.IsErrorWithDomainAndCode(GoogleCloudStorage.GetErrorDomain(), 429);

                bool lContentLengthMismatch = lError.Code == -135;

                if (!lServerError && !lContentLengthMismatch)
                {
                    // Any other error is retried only if it is transient, a delegate exists and
                    // the delegate agrees to continue. A null delegate means no retry.
                    if (!lShouldRetry || theOD == null || !theOD.OpShouldContinue(ref lError))
                    {
                        log.Error("request failed and no retry requested: " + lError?.ToString());
                        break;
                    }
                }

                // Errors from other domains do not raise the count, so their retries are bounded
                // only by the delegate and the duration cap.
                if(lError.Domain.Equals(GoogleCloudStorage.GetErrorDomain()))
                {
                    ++lNumRetries;
                }
                if (lNumRetries > MAX_RETRIES)
                {
                    log.Error("retried " + lNumRetries.ToString() + " times; giving up: " + lError?.ToString());
                    break;
                }
                // Errors with code -138 in the HTTPConnection domain are exempt from the
                // 600-second cap. The elapsed time is measured from before the first request,
                // sleeps included.
                bool lNetworkError = lError.IsErrorWithDomainAndCode(HTTPConnection.GetErrorDomain(), -138);
                double lElapsedSeconds = (DateTime.UtcNow - lStartedAtUtc).TotalSeconds;
                if (!lNetworkError && lElapsedSeconds > MAX_RETRY_DURATION_SECONDS)
                {
                    log.Error("retried for " + lElapsedSeconds.ToString() + " seconds; giving up: " + lError?.ToString());
                    break;
                }

                // Adds a random fraction in [0, 1) seconds; for example, a base of 4 s sleeps
                // between 4 and 5 s.
                double lRandom = new Random().NextDouble();
                double lSleepPeriod = lSleepSeconds + lRandom;
                log.Debug("sleeping " + ((int)lSleepPeriod).ToString() + " seconds before retrying");
                Thread.Sleep((int)(lSleepPeriod * 1000));

                // sleep longer on the next retry
                lSleepSeconds *= RETRY_SLEEP_GROWTH_FACTOR;
                if (lSleepSeconds > MAX_RETRY_SLEEP)
                {
                    lSleepSeconds = MAX_RETRY_SLEEP;
                }

                // Logged after the sleep, just before the next attempt.
                log.Info("error (retrying): " + lError?.ToString());
            }

            if (lAccessToken == null)
            {
                error = lError;
            } else {
                // successful request; update refresh token
                if (lExpirationUTC.HasValue)
                {
                    log.Debug("caching access token; expires in "
                        + ((long)(lExpirationUTC.Value - System.DateTime.UtcNow).TotalSeconds).ToString()
                        + " seconds");
                }
                else
                {
                    log.Debug("caching access token; expiration unknown");
                }
                // Stores the token under the refresh token so NewOrExistingAccessToken can reuse
                // it. A null expiry is stored too and later reads as no time remaining.
                GoogleCloudStorageFactory.SharedGoogleCloudStorageFactory.GoogleCloudStorageDidChangeAccessTokenForRefreshToken(lAccessToken, lExpirationUTC, _refreshToken);
            }

            return lAccessToken;
        }   // NewAccessToken

        /// <summary>
        /// Makes one attempt with no retry: a form-encoded POST of client id, client secret and
        /// refresh token with grant_type refresh_token. It returns the access token and sets
        /// theExpirationUtc from expires_in.
        /// </summary>
        private string RequestAccessToken(out DateTime? theExpirationUtc, ref FError error)
        {
            // Cleared first so every failure path leaves no expiry.
            theExpirationUtc = null;
            string lPostBodyString = Strings.WWWFormURLEncodedString(new System.Collections.Generic.Dictionary<string, string>()
            {
                { "client_id", _clientId },
                { "client_secret", _clientSecret },
                { "refresh_token", _refreshToken },
                { "grant_type", "refresh_token" }
            });

            using (MemoryStream lPostBodyStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(lPostBodyString)))
            {
                // The body is the UTF-8 bytes of the form string. Host and date headers are set
                // before the content type.
                HTTPConnection lReq = new HTTPConnection(new Uri("https://accounts.google.com/o/oauth2/token"), "POST");
                System.DateTime lReqDate = System.DateTime.UtcNow;
                lReq.SetRequestHostHeader();
                lReq.SetRequestDateUtc(lReqDate);
                lReq.SetRequestHeader("Content-Type", "application/x-www-form-urlencoded");
                using (MemoryStream lOut = new MemoryStream())
                {
                    // On transport failure the error comes from ExecuteRequest, and no status code
                    // is examined.
                    if (!lReq.ExecuteRequest(lPostBodyStream, 0, lPostBodyStream.Length, lOut, null, ref error))
                    {
                        return null;
                    }
                    if (lReq.ResponseCode != 200)
                    {
                        // A JSON error body is checked for the OAuth error field. invalid_grant
                        // becomes a Google Cloud Storage error with code -26. unauthorized_client
                        // keeps the HTTP status as its code. Any other value falls through to the
                        // generic HTTP error below.
                        if(lReq.GetResponseHeaderForKey("Content-Type") != null && lReq.GetResponseHeaderForKey("Content-Type").StartsWith("application/json"))
                        {
                            // attempt to parse
                            try
                            {
                                string err = JToken.Parse(Encoding.UTF8.GetString(lOut.ToArray())).Value<string>("error");
                                if(err != null && err.Equals("invalid_grant"))
                                {
                                    string errDesc = "Arq Access to this Google Cloud Storage account was revoked";
                                    error = new FError(GoogleCloudStorage.GetErrorDomain(),
                                        -26,
                                        errDesc);
                                    return null;
                                }
                                else if (err != null && err.Equals("unauthorized_client"))
                                {
                                    string errDesc = "Google 401 error when requesting access token: " + err;
                                    error = new FError(GoogleCloudStorage.GetErrorDomain(),
                                        lReq.ResponseCode,
                                        errDesc);
                                    return null;
                                }
                            }
                            catch(Exception e)
                            {
                                // Parse exceptions are only logged, so the generic status-code
                                // error is still returned.
                                log.Debug("exception in GCSRequest.RequestAccessToken: " + e.Message + "; " + e.StackTrace);
                                log.Info("exception parsing json error response: " + e?.ToString());
                            }
                        }
                        // The code is the HTTP status, so 500 and 429 here meet the retry rules in
                        // NewAccessToken.
                        error = new FError(GoogleCloudStorage.GetErrorDomain(),
                            lReq.ResponseCode,
                            "Google Cloud Storage refresh_token HTTP error " + lReq.ResponseCode.ToString());
                        return null;
                    }

                    // Parsed outside any try, so an exception from a malformed success body goes
                    // to the caller rather than into error.
                    JToken lResponse = JToken.Parse(Encoding.UTF8.GetString(lOut.ToArray()));
                    // e.g. token response json:
                    // {
                    //   "access_token":"<access token>",
                    //   "expires_in":3595,
                    //   "token_type":"Bearer"
                    // }
                    string lAccessToken = lResponse["access_token"].Value<string>();
                    log.Debug("accessToken expires in " + lResponse["expires_in"]?.ToString());
                    try
                    {
                        // A missing, zero, negative or unparseable expires_in leaves
                        // theExpirationUtc null. For example, 3595 sets the expiry 3595 s after
                        // the response is handled.
                        double? lExpiresInSec = lResponse.Value<double?>("expires_in");
                        if (lExpiresInSec.HasValue && lExpiresInSec.Value > 0)
                        {
                            theExpirationUtc = DateTime.UtcNow.AddSeconds(lExpiresInSec.Value);
                        }
                    }
                    catch (Exception exc)
                    {
                        log.Debug("ignoring unparseable expires_in: " + exc.Message);
                    }
                    return lAccessToken;
                }
            }
        }   // RequestAccessToken

        /// <summary>
        /// One logger shared by all instances, named after the declaring class.
        /// </summary>
        static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }   // GoogleRefreshTokenAccessTokenGenerator

    /// <summary>
    /// Gets tokens from a service-account JSON key. The whole JSON is kept for building
    /// credentials, and its private_key PEM is the key for the shared factory cache.
    /// </summary>
    public class GoogleServiceAccountAccessTokenGenerator : GoogleAccessTokenGenerator
    {
        private JToken _creds;
        private string _privateKeyPEM;

        public GoogleServiceAccountAccessTokenGenerator(JToken theCreds)
        {
            _creds = theCreds;
            _privateKeyPEM = theCreds["private_key"].Value<string>();
        }

        /// <summary>
        /// Follows the same cache-then-refresh rules as the refresh-token generator, keyed by the
        /// private key PEM instead of a refresh token.
        /// </summary>
        public string NewOrExistingAccessToken(OpDelegate theOD, ref FError error)
        {
            GoogleCloudStorageFactory lFactory = GoogleCloudStorageFactory.SharedGoogleCloudStorageFactory;
            DateTime? lExpirationUTC;
            string lExistingToken = lFactory.GetGoogleCloudStorageAccessTokenForRefreshToken(_privateKeyPEM, out lExpirationUTC);
            if (lExistingToken == null)
            {
                return this.NewAccessToken(theOD, ref error);
            }

            // An unknown expiry counts as 0, which turns off the fallback to the cached token when
            // a refresh fails.
            double lSecsRemaining = lExpirationUTC.HasValue
                ? (lExpirationUTC.Value - DateTime.UtcNow).TotalSeconds
                : 0.0;

            if (!lFactory.AccessTokenNeedsRefresh(lExpirationUTC))
            {
                log.Debug("using cached service-account access token; expires in " + ((long)lSecsRemaining).ToString() + " seconds");
                return lExistingToken;
            }

            log.Debug("cached service-account access token expires in " + ((long)lSecsRemaining).ToString()
                + " seconds; refreshing before use");
            FError lRefreshError = null;
            string lNewToken = NewAccessToken(theOD, ref lRefreshError);
            if (lNewToken != null)
            {
                return lNewToken;
            }

            if (lSecsRemaining > 0.0)
            {
                log.Warn("failed to refresh service-account access token (" + lRefreshError?.ToString() + "); using cached "
                    + "token that expires in " + ((long)lSecsRemaining).ToString() + " seconds");
                return lExistingToken;
            }
            error = lRefreshError;
            return null;
        }   // NewOrExistingAccessToken

        /// <summary>
        /// Makes a single attempt with no retry or backoff, and never consults theOD. On success
        /// the token and expiry are cached under the private key PEM.
        /// </summary>
        public string NewAccessToken(OpDelegate theOD, ref FError error)
        {
            DateTime? lNewTokenExpiration;
            string newAccessToken = this.AccessToken(out lNewTokenExpiration, ref error);
            if (newAccessToken == null)
            {
                return null;
            }
            if (lNewTokenExpiration.HasValue)
            {
                log.Debug("caching service-account access token; expires in "
                    + ((long)(lNewTokenExpiration.Value - System.DateTime.UtcNow).TotalSeconds).ToString()
                    + " seconds");
            }
            else
            {
                log.Debug("caching service-account access token; expiration unknown");
            }
            GoogleCloudStorageFactory.SharedGoogleCloudStorageFactory.GoogleCloudStorageDidChangeAccessTokenForRefreshToken(newAccessToken, lNewTokenExpiration, _privateKeyPEM);
            return newAccessToken;
        }

        /// <summary>
        /// Error domain for failures raised by this class; only AccessToken uses it.
        /// </summary>
        private string GetErrorDomain()
        {
            return "GoogleServiceAccountAccessTokenGeneratorErrorDomain";
        }

        // https://developers.google.com/identity/protocols/oauth2/service-account#obtainingaccesstokens
        private string AccessToken(out DateTime? theExpirationUtc, ref FError error)
        {
            // Blocks on the async call. Any exception from it, which Task.Result wraps in an
            // AggregateException, becomes an error in this class's domain with code -1 and the
            // exception's message.
            theExpirationUtc = null;
            try
            {
                Task<Tuple<string, DateTime?>> t = AccessTokenAsync();
                Tuple<string, DateTime?> lResult = t.Result;
                theExpirationUtc = lResult.Item2;
                return lResult.Item1;
            }
            catch (Exception e)
            {
                log.Debug("AccessTokenAsync: " + e.ToString());
                error = new FError(this.GetErrorDomain(), -1, e.Message);
                return null;
            }
        }

        /// <summary>
        /// Exchanges the service account JSON key for an OAuth2 access token that can then
        /// be used in a connection to the Google Cloud Storage API.
        /// Scope is hardcoded to Cloud Platform scope.
        /// </summary>
        /// <returns>Tuple<string, DateTime?>. string = Access token; DateTime? = Expiration time in UTC.</returns>
        private async Task<Tuple<string, DateTime?>> AccessTokenAsync()
        {
            // Load the service account credentials from the JSON key
            GoogleCredential credentials = GoogleCredential.FromJson(_creds.ToString());
            // Specify the scopes you need
            var scopes = new[] { "https://www.googleapis.com/auth/cloud-platform" };
            // Apply the scopes to the credentials
            GoogleCredential scopedCredentials = credentials.CreateScoped(scopes);

            // Acquire the access token via the ITokenAccess interface
            string accessToken = await scopedCredentials.UnderlyingCredential.GetAccessTokenForRequestAsync();
            // Expiry is computed only when the credential is a ServiceCredential holding a token
            // with a positive lifetime, as issue time plus lifetime; for example, issued at
            // 12:00:00 with 3600 s gives 13:00:00. Otherwise it stays null, which
            // NewOrExistingAccessToken treats as zero seconds remaining.
            DateTime? tokenExpiration = null;
            if (scopedCredentials.UnderlyingCredential is ServiceCredential service
                && service.Token != null)
            {
                long? lExpiresInSec = service.Token.ExpiresInSeconds;
                if (lExpiresInSec.HasValue && lExpiresInSec.Value > 0)
                {
                    tokenExpiration = service.Token.IssuedUtc.AddSeconds(lExpiresInSec.Value);
                }
            }

            return new Tuple<string, DateTime?>(accessToken, tokenExpiration);
        }

        /// <summary>
        /// One logger shared by all instances, named after the declaring class.
        /// </summary>
        static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }   // GoogleServiceAccountAccessTokenGenerator
}
