/*
 * Sends one signed HTTP request to an S3-style endpoint and retries it as each error requires. The
 * static New methods build an instance, and Init checks the query string and works out the request
 * path once. Callers may then add headers or a byte range before calling Execute. Execute loops
 * over ExecuteOnce, which builds the URL, hashes the body, has the authorization provider sign the
 * connection, sends it, and records the status and lowercased response headers. Each failure leads
 * to one of four outcomes: an immediate retry, a retry after a growing sleep, a move to a
 * redirected host, or giving up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web;
using log4net;
using Newtonsoft.Json;

namespace Selrinor
{
    public class S3Request
    {
        /// <summary>
        /// Backoff starts at 500 ms and grows by 1.5 after each sleep, capped at 5000: 500, 750,
        /// 1125, 1687.5, 2531.25, 3796.875, then 5695.3 is cut to 5000.
        /// </summary>
        private const double INITIAL_RETRY_SLEEP_MILLIS = 500.0;
        private const double RETRY_SLEEP_GROWTH_FACTOR = 1.5;
        private const double MAX_RETRY_SLEEP = 5000.0;
        /// <summary>
        /// Number of RequestTimeTooSkewed errors retried within one Execute call; the fourth such
        /// error ends the loop.
        /// </summary>
        private const int MAX_REQUEST_TIME_TOO_SKEWED = 3;

        /// <summary>
        /// retryCount is raised before it is compared with this, so one Execute call makes at most
        /// seven attempts.
        /// </summary>
        private const int MAX_RETRIES = 6;

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private string _method;
        private string _host;
        private long? _port;
        private bool _useSSL;
        private string _path;
        private string _queryString;
        private S3AuthorizationProvider _sap;
        /// <summary>
        /// Held weakly, so this request does not keep the delegate alive.
        /// </summary>
        private WeakReference _dataTransferDelegate;
        /// <summary>
        /// Path, then '?' and the query string, built once in Init and used in the URL on every
        /// attempt.
        /// </summary>
        private string _pathWithQuery;
        /// <summary>
        /// Set on every attempt's connection; Range is kept out of here and is sent from _rangeFrom
        /// and _rangeTo instead.
        /// </summary>
        private Dictionary<string, string> _extraRequestHeaders = new Dictionary<string, string>();
        /// <summary>
        /// Keys are stored lowercased so GetResponseHeader ignores case; the dictionary is refilled
        /// on each attempt that gets a response.
        /// </summary>
        private Dictionary<string, string> _responseHeaders = new Dictionary<string, string>();
        /// <summary>
        /// -1 means no range; a Range is only sent when both bounds are zero or more.
        /// </summary>
        private long _rangeFrom = -1;
        private long _rangeTo = -1;
        /// <summary>
        /// Status of the latest attempt that got a response; 0 until then.
        /// </summary>
        private int _httpResponseCode;


        /// <summary>
        /// Same as the overload below, but with no transfer delegate; both return null and set
        /// error when Init rejects the query string.
        /// </summary>
        public static S3Request New(string theMethod, string theHost, long? thePort, bool theUseSSL, string thePath, string theQueryString, S3AuthorizationProvider theSAP, ref FError error)
        {
            return new S3Request().Init(theMethod, theHost, thePort, theUseSSL, thePath, theQueryString, theSAP, null, ref error);
        }
        public static S3Request New(string theMethod, string theHost, long? thePort, bool theUseSSL, string thePath, string theQueryString, S3AuthorizationProvider theSAP, DataTransferDelegate theDTD, ref FError error)
        {
            return new S3Request().Init(theMethod, theHost, thePort, theUseSSL, thePath, theQueryString, theSAP, theDTD, ref error);
        }

        private S3Request()
        {
        }
        /// <summary>
        /// Example: path "/b/k" and query "x=1" give "/b/k?x=1", and a null query leaves the path
        /// alone. A query beginning with '?' is refused, so the URL never gets a second '?'.
        /// </summary>
        public S3Request Init(string theMethod, string theHost, long? thePort, bool theUseSSL, string thePath, string theQueryString, S3AuthorizationProvider theSAP, DataTransferDelegate theDTD, ref FError error)
        {
            _method = theMethod;
            _host = theHost;
            _port = thePort;
            _useSSL = theUseSSL;
            _path = thePath;
            _queryString = theQueryString;
            _sap = theSAP;
            if (theDTD != null)
            {
                _dataTransferDelegate = new WeakReference(theDTD);
            }

            if (theQueryString != null)
            {
                if (theQueryString.StartsWith("?"))
                {
                    error = new FError(S3Service.GetErrorDomain(), -1, "query string may not begin with a ?");
                    return null;
                }
                _pathWithQuery = thePath + "?" + theQueryString;
            }
            else
            {
                _pathWithQuery = thePath;
            }
            return this;
        }
        /// <summary>
        /// Dictionary.Add throws on a name that is already set, so each header can be set only once
        /// per request.
        /// </summary>
        public void SetRequestHeader(string theName, string theValue)
        {
            if (theName.Equals("Range"))
            {
                throw new Exception("use SetRangeHeader method to set range");
            }
            _extraRequestHeaders.Add(theName, theValue);
        }
        /// <summary>
        /// The bounds go to the connection's AddRange on each attempt; leaving either one at -1
        /// sends no range.
        /// </summary>
        public void SetRangeHeader(long theFrom, long theTo)
        {
            _rangeFrom = theFrom;
            _rangeTo = theTo;
        }

        public int HTTPResponseCode
        {
            get { return _httpResponseCode; }
        }
        /// <summary>
        /// Lowercases the key to match how ExecuteOnce stores headers, and returns null when the
        /// header is absent.
        /// </summary>
        public string GetResponseHeader(string key)
        {
            try
            {
                return _responseHeaders[key.ToLowerInvariant()];
            }
            catch (KeyNotFoundException)
            {
            }
            return null;
        }
        /// <summary>
        /// Returns true on the first attempt that gets a 2xx status; otherwise error holds the last
        /// failure. For most errors, a retry also needs theOD to be given and to return true from
        /// OpShouldContinue.
        /// </summary>
        public bool Execute(MemoryStream theRequestBody,
                            long offset,
                            long length,
                            MemoryStream theResponseBody,
                            DataTransferDelegate theDTD,
                            OpDelegate theOD,
                            ref FError error)
        {
            double retrySleepMillis = INITIAL_RETRY_SLEEP_MILLIS;
            bool ret = false;
            int retryCount = 0;
            int requestTimeTooSkewedCount = 0;
            while (true)
            {
                bool retryImmediately = false;
                bool needToSleep = false;

                // ExecuteOnce refuses a response stream that is not empty, so the stream is
                // cleared before each attempt to drop a failed attempt's body.
                Streams.SetLengthAndPositionToZero(theResponseBody);

                if (ExecuteOnce(theRequestBody, offset, length, theResponseBody, theDTD, ref error))
                {
                    ret = true;
                    break;
                }

                log.Debug("GetDataOnce failed: " + (error != null ? error.ToString() : null));

                // A missing object is final and is never retried.
                if (error.IsErrorWithDomainAndCode(S3Service.GetErrorDomain(), S3ServiceErrorCode.FileNotFound))
                {
                    break;
                }

                bool limitExceeded = false;
                bool slowDown = false;
                if (error.IsErrorWithDomainAndCode(S3Service.GetErrorDomain(),
                                                   SelrinorErrorCode.HTTPRedirect))
                {
                    // Following a 307 changes only host and port, while scheme and path stay the
                    // same, and the retry comes at once with no sleep. A default port becomes null
                    // so the URL leaves it out.
                    string redirectLocation = error.UserInfo.GetString("location");
                    log.Debug("redirecting to " + redirectLocation);
                    Uri url = new Uri(redirectLocation);
                    _host = url.Host;
                    if (url.IsDefaultPort)
                    {
                        _port = null;
                    }
                    else
                    {
                        _port = url.Port;
                    }
                    retryImmediately = true;
                }
                else if (error.IsErrorWithDomainAndCode(S3Service.GetErrorDomain(),
                                                        SelrinorErrorCode.HTTPErrorResult))
                {
                    int httpStatusCode = error.UserInfo.GetInt("HTTPStatusCode");
                    string code = error.UserInfo.GetString("AmazonCode");
                    string amazonMessage = error.UserInfo.GetString("AmazonMessage");
                    // Timeouts are retried at once without sleeping.
                    if (code != null && (code.Equals("RequestTimeout") || code.Equals("RequestTimeoutException")))
                    {
                        retryImmediately = true;
                    }
                    else if (httpStatusCode == 500)
                    {
                        // Codes 500 and 503 set these flags so they retry even without an
                        // operation delegate, and they back off between attempts.
                        retryImmediately = true;
                        needToSleep = true;
                        limitExceeded = true;
                    }
                    else if (httpStatusCode == 503)
                    {
                        retryImmediately = true;
                        needToSleep = true;
                        slowDown = true;
                    }
                    else if (httpStatusCode == 409 && code != null && code.Equals("OperationAborted"))
                    {
                        retryImmediately = true;
                        needToSleep = true;
                    }
                    else if (code != null && code.Equals("RequestTimeTooSkewed"))
                    {
                        // Three retries are allowed; a fourth skew error leaves retryImmediately
                        // false, so the check below ends the loop.
                        ++requestTimeTooSkewedCount;
                        if (requestTimeTooSkewedCount <= MAX_REQUEST_TIME_TOO_SKEWED)
                        {
                            retryImmediately = true;
                            needToSleep = true;
                        }
                    }
                    else if (_method.Equals("PUT")
                        && httpStatusCode == 404
                        && code != null
                        && code.Equals("NoSuchEntity")
                        && amazonMessage != null
                        && amazonMessage.Equals("Cannot find user for the access key ."))
                    {
                        /*
                         * http://www.greenqloud.com/wp-content/uploads/2013/01/S3_API_Reference.pdf page 12
                         * ERROR 404 NoSuchEntity ( Cannot find user for the access key 
                         * Retry the operation. If it fails again, report the URI that was requested, 
                         * which HTTP method was used, and any request and response header information 
                         * associated with the error, along with a detailed description.
                         */
                        log.Info("retrying PUT -- 404 error");
                        // A PUT that gets exactly this message is retried after a sleep.
                        retryImmediately = true;
                        needToSleep = true;
                    }

                }
                else if (error.IsConnectionResetError())
                {
                    // A reset connection is retried at once; other transient errors sleep first.
                    retryImmediately = true;
                }
                else if (error.IsTransientError())
                {
                    retryImmediately = true;
                    needToSleep = true;
                }
                bool timeSkewed = (error.Code == SelrinorErrorCode.HTTPRequestTimeTooSkewed);
                // Ends the loop when no retry was chosen, or when the operation delegate is
                // missing or declines. The exception is a 500 or 503, which retries regardless of
                // the delegate.
                if (!limitExceeded && !slowDown && (!retryImmediately || theOD == null || !theOD.OpShouldContinue(ref error)))
                {
                    log.Debug("request failed and no retry requested: " + _method + " " + _pathWithQuery + ": " + (error != null ? error.ToString() : null));
                    break;
                }

                if (!limitExceeded && !timeSkewed && !retryImmediately)
                {
                    log.Error(_method + " " + _path + ": " + (error != null ? error.ToString() : null));
                    break;
                }

                // Worked count: if attempts one to seven all fail, retryCount reaches 7 after the
                // seventh, which exceeds 6, so the loop stops.
                ++retryCount;
                if (retryCount > MAX_RETRIES)
                {
                    log.Info("retried " + retryCount + " times; giving up: "+error.Description);
                    break;
                }
                if (needToSleep)
                {
                    log.Info("sleeping " + retrySleepMillis + " ms");
                    // The cast truncates, so 1687.5 ms sleeps 1687 ms; the stored delay keeps its
                    // fraction for the next growth step.
                    Thread.Sleep((int)retrySleepMillis);
                    retrySleepMillis *= RETRY_SLEEP_GROWTH_FACTOR;
                    if (retrySleepMillis > MAX_RETRY_SLEEP)
                    {
                        retrySleepMillis = MAX_RETRY_SLEEP;
                    }
                }
                log.Info("retrying " + _method + " " + _pathWithQuery + " (got error " + (error != null ? error.ToString() : null) + ")");
            }
            return ret;
        }
        /// <summary>
        /// Makes a single attempt and returns true only on a 2xx status. Any other result becomes
        /// an error whose domain and code Execute uses to pick its retry branch.
        /// </summary>
        private bool ExecuteOnce(MemoryStream theRequestBody,
                                 long offset,
                                 long length,
                                 MemoryStream theResponseBody,
                                 DataTransferDelegate theDTD,
                                 ref FError error)
        {
            // The error parsing below reads the whole stream, so leftover bytes from an earlier
            // use would be mixed into it.
            if (theResponseBody.Length > 0 || theResponseBody.Position > 0)
            {
                error = new FError(S3Service.GetErrorDomain(), -1, "S3Request response stream length must be 0");
                return false;
            }

            StringBuilder urlString = new StringBuilder();
            urlString.Append("http");
            if (_useSSL)
            {
                urlString.Append("s");
            }
            urlString.Append("://");
            urlString.Append(_host);
            if (_port != null)
            {
                urlString.Append(":");
                urlString.Append(_port.ToString());
            }
            urlString.Append(_pathWithQuery);
            Uri url = new Uri(urlString.ToString());

            HTTPConnection conn = new HTTPConnection(url, _method);
            // One UTC timestamp is used for both the date header and the signature, so the two
            // agree.
            DateTime date = DateTime.UtcNow;
            string sha256;

            // The Content-Length header uses the length of the bytes sent, which may be only
            // part of the stream.
            if (theRequestBody != null)
            {
                conn.SetRequestHeader("Content-Length", length.ToString());
                // When the whole stream is sent, it is hashed directly and then rewound, so
                // sending starts at byte 0.
                if (offset == 0 && length == theRequestBody.Length)
                {
                    theRequestBody.Position = 0;
                    sha256 = SHA256Hash.HashStream(theRequestBody);
                    theRequestBody.Position = 0;
                }
                else
                {
                    try
                    {
                        // Hashes only the bytes from offset to offset+length of the stream's
                        // buffer. GetBuffer throws UnauthorizedAccessException when the
                        // MemoryStream's buffer cannot be exposed, and that is turned into an
                        // error here.
                        ArraySegment<byte> segment = new ArraySegment<byte>(theRequestBody.GetBuffer(), (int)offset, (int)length);
                        using (MemoryStream subStream = new MemoryStream(segment.Array, segment.Offset, segment.Count))
                        {
                            sha256 = SHA256Hash.HashStream(subStream);
                        }
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        error = new FError(S3Service.GetErrorDomain(), -1, "exception creating substream to calculate SHA256 hash: " + ex.Message);
                        return false;
                    }
                }
            }
            else
            {
                // A request with no body is hashed as zero bytes.
                sha256 = SHA256Hash.HashData(new byte[] { });
            }

            // Signature version 4 carries the time and body hash in x-amz headers; other versions
            // use the standard Date header.
            if (_sap.GetSignatureVersion() == 4)
            {
                conn.SetRequestHeader("x-amz-date", ISO8601Date.BasicDateTimeStringFromDate(date));
                conn.SetRequestHeader("x-amz-content-sha256", sha256);
            }
            else
            {
                conn.SetRequestDateUtc(date);
            }

            // These headers are set before the authorization provider is called, so they are
            // already on the connection when it signs.
            foreach (string key in _extraRequestHeaders.Keys)
            {
                conn.SetRequestHeader(key, _extraRequestHeaders[key]);
            }
            if (_rangeFrom >= 0 && _rangeTo >= 0)
            {
                conn.AddRange(_rangeFrom, _rangeTo);
            }
            conn.SetRequestHeader("User-Agent", "Selrinor/" + Agent.GetAppVersion());
            string stringToSign = null;
            string canonicalRequest = null;
            // stringToSign and canonicalRequest receive the provider's signing text; if signing
            // fails, the method returns without sending.
            if (!_sap.SetAuthorizationOnHTTPConnection(conn, sha256, date, ref stringToSign, ref canonicalRequest, ref error))
            {
                return false;
            }
            log.Debug("S3Request: " + _method + " " + url);
            if (!conn.ExecuteRequest(theRequestBody, offset, length, theResponseBody, theDTD, ref error))
            {
                return false;
            }

            // Cleared on each attempt so a retry's headers don't mix with an earlier attempt's.
            // When two keys differ only in case, the later value wins.
            _responseHeaders.Clear();
            foreach (string key in conn.GetResponseHeaderKeys())//all header keys are US-ASCII as per RFC2616
            {
                string lowerHeaderKey = key.ToLowerInvariant();
                if (_responseHeaders.ContainsKey(lowerHeaderKey))
                {
                    log.Warn("ignoring extra value for header key " + lowerHeaderKey);
                }
                _responseHeaders[lowerHeaderKey] = conn.GetResponseHeaderForKey(key);
            }

            _httpResponseCode = conn.ResponseCode;

            if (_httpResponseCode >= 200 && _httpResponseCode <= 299)
            {
                log.Debug("S3Request: HTTP " + _httpResponseCode + "; returning response length=" + theResponseBody.Length);
                return true;
            }

            if (_httpResponseCode == 404)
            {
                log.Debug("http response body: " + Encoding.UTF8.GetString(theResponseBody.ToArray()));
                S3ErrorResult errorResult = new S3ErrorResult(_method + " " + url, theResponseBody.ToArray(), _httpResponseCode);
                string errorMessage = url + " not found";
                // Keeps the parsed error details but uses FileNotFound, which Execute treats as
                // final.
                error = new FError(S3Service.GetErrorDomain(), S3ServiceErrorCode.FileNotFound, errorMessage, errorResult.Error.UserInfo);
                return false;
            }

            if (_httpResponseCode == 405)
            {
                log.Error(url + " 405 error");
                error = new FError(S3Service.GetErrorDomain(), HTTPErrorCode.Disallowed, url + " 405 error");
                return false;
            }

            if (_httpResponseCode == 307)
            {
                // Execute reads this location to move the request to the new host.
                string location = _responseHeaders["location"];
                error = new FError(S3Service.GetErrorDomain(), SelrinorErrorCode.HTTPRedirect, "redirect");
                error.UserInfo.Put("location", location);
                return false;
            }
            // Any other status gets an error parsed from the response body; when it is an HTTP
            // error result, Execute reads its status, AmazonCode and AmazonMessage to choose a
            // retry.
            error = new S3ErrorResult(_method + " " + url, theResponseBody.ToArray(), _httpResponseCode).Error;
            return false;
        }
    }
}
