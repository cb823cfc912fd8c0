using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;

namespace Selrinor {
    /// <summary>
    /// One HTTP request and its response, over HttpWebRequest. ExecuteRequest returns true for
    /// any HTTP response, whatever its status; callers read ResponseCode, the response headers
    /// and the body. It returns false only when no complete response arrived or the
    /// DataTransferDelegate stopped the transfer:
    /// -138: the request could not be sent or no response came (name resolution, connect,
    ///       timeout, dropped connection);
    /// -135: the response body did not match its Content-Length;
    /// -1:   anything else.
    /// Redirects (301, 302, 303) are followed for GET and HEAD; 307 and others are returned to
    /// the caller.
    /// </summary>
    public class HTTPConnection {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const int BUFSIZE = 65536;
        private const int MAX_REDIRECTS = 10;
        private const int ERROR_NETWORK = -138;
        private const int ERROR_CONTENT_LENGTH_MISMATCH = -135;

        private Uri _uri;
        private string _method;
        private Dictionary<string, string> _requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private long _rangeFrom = -1;
        private long _rangeTo = -1;
        private bool _useHTTP10;

        public static string GetErrorDomain() {
            return "HTTPConnectionErrorDomain";
        }

        /// <summary>
        /// The Host header is set from the URI at once, so request signers see it among the
        /// request headers.
        /// </summary>
        public HTTPConnection(Uri theURI, string theMethod) {
            _uri = theURI;
            _method = theMethod;
            ResponseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            ReadWriteTimeoutMillis = 300000;
            SetRequestHostHeader();
        }

        public Uri URI {
            get { return _uri; }
        }

        public string Method {
            get { return _method; }
        }

        /// <summary>
        /// Limit for connecting, for waiting on the response and for each read or write.
        /// </summary>
        public int ReadWriteTimeoutMillis { get; set; }

        /// <summary>
        /// The HTTP status of the response; 0 before a response has arrived.
        /// </summary>
        public int ResponseCode { get; private set; }

        /// <summary>
        /// Response headers; lookups ignore case.
        /// </summary>
        public Dictionary<string, string> ResponseHeaders { get; private set; }

        public void SetHTTPProtocol10() {
            _useHTTP10 = true;
        }

        /// <summary>
        /// Replaces any earlier value of the header.
        /// </summary>
        public void SetRequestHeader(string theName, string theValue) {
            _requestHeaders[theName] = theValue;
        }

        public void SetRequestHostHeader() {
            SetRequestHeader("Host", _uri.Authority);
        }

        /// <summary>
        /// Sets the Date header, in RFC 1123 form.
        /// </summary>
        public void SetRequestDateUtc(DateTime theDateUtc) {
            SetRequestHeader("Date", theDateUtc.ToUniversalTime().ToString("r", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Asks for bytes theFrom to theTo, both inclusive.
        /// </summary>
        public void AddRange(long theFrom, long theTo) {
            _rangeFrom = theFrom;
            _rangeTo = theTo;
            SetRequestHeader("Range", "bytes=" + theFrom + "-" + theTo);
        }

        public string GetRequestHeader(string theName) {
            string value;
            return _requestHeaders.TryGetValue(theName, out value) ? value : null;
        }

        public List<string> GetRequestHeaderKeys() {
            return new List<string>(_requestHeaders.Keys);
        }

        public string GetResponseHeaderForKey(string theKey) {
            string value;
            return ResponseHeaders.TryGetValue(theKey, out value) ? value : null;
        }

        public List<string> GetResponseHeaderKeys() {
            return new List<string>(ResponseHeaders.Keys);
        }

        /// <summary>
        /// Sends theLength bytes of theRequestBody from theOffset (no body when it is null or the
        /// offset is negative) and appends the response body to theResponseBody. Upload progress
        /// goes to theDTD, whose throttle caps the upload rate, and theDTD may stop the transfer.
        /// </summary>
        public bool ExecuteRequest(MemoryStream theRequestBody, long theOffset, long theLength, MemoryStream theResponseBody, DataTransferDelegate theDTD, ref FError error) {
            return Execute(theRequestBody, theOffset, theLength, theResponseBody, theDTD, null, ref error);
        }

        /// <summary>
        /// Like the other overload, but upload progress goes to theProgress as the count of
        /// bytes sent since the previous call.
        /// </summary>
        public bool ExecuteRequest(Stream theRequestBody, long theOffset, long theLength, Stream theResponseBody, Action<long> theProgress, ref FError error) {
            return Execute(theRequestBody, theOffset, theLength, theResponseBody, null, theProgress, ref error);
        }

        /// <summary>
        /// Tells theDTD, if any, how the transfer ended.
        /// </summary>
        private bool Execute(Stream theRequestBody, long theOffset, long theLength, Stream theResponseBody, DataTransferDelegate theDTD, Action<long> theProgress, ref FError error) {
            bool ret = ExecuteOnce(theRequestBody, theOffset, theLength, theResponseBody, theDTD, theProgress, ref error);
            if (theDTD != null) {
                theDTD.DataTransferDidCompleteWithError(ret ? null : error);
            }
            return ret;
        }

        private bool ExecuteOnce(Stream theRequestBody, long theOffset, long theLength, Stream theResponseBody, DataTransferDelegate theDTD, Action<long> theProgress, ref FError error) {
            if (theDTD != null && !theDTD.DataTransferShouldContinue(ref error)) {
                return false;
            }
            bool hasBody = theRequestBody != null && theOffset >= 0 && theLength >= 0;
            Uri uri = _uri;
            HttpWebResponse response = null;
            try {
                for (int redirects = 0; ; redirects++) {
                    HttpWebRequest request = CreateRequest(uri, !uri.Authority.Equals(_uri.Authority));
                    if (hasBody) {
                        request.ContentLength = theLength;
                        request.AllowWriteStreamBuffering = false;
                        if (!SendBody(request, theRequestBody, theOffset, theLength, theDTD, theProgress, ref error)) {
                            request.Abort();
                            return false;
                        }
                    } else if (_method.Equals("POST") || _method.Equals("PUT") || _method.Equals("PATCH")) {
                        request.ContentLength = 0;
                    }
                    response = GetResponse(request, ref error);
                    if (response == null) {
                        return false;
                    }
                    int status = (int)response.StatusCode;
                    string location = response.Headers["Location"];
                    if ((status == 301 || status == 302 || status == 303) && location != null
                        && (_method.Equals("GET") || _method.Equals("HEAD")) && redirects < MAX_REDIRECTS) {
                        response.Close();
                        response = null;
                        uri = new Uri(uri, location);
                        log.Debug("following HTTP " + status + " redirect to " + uri.GetLeftPart(UriPartial.Path));
                        continue;
                    }
                    break;
                }
                ResponseCode = (int)response.StatusCode;
                ResponseHeaders.Clear();
                foreach (string key in response.Headers.AllKeys) {
                    ResponseHeaders[key] = response.Headers[key];
                }
                return ReadResponseBody(response, theResponseBody, theDTD, ref error);
            } catch (Exception e) {
                log.Debug(Describe() + ": " + e);
                error = new FError(GetErrorDomain(), -1, Describe() + ": " + e.Message);
                return false;
            } finally {
                if (response != null) {
                    response.Close();
                }
            }
        }

        /// <summary>
        /// Method and URI without the query, which may carry credentials, for logs and errors.
        /// </summary>
        private string Describe() {
            return _method + " " + _uri.GetLeftPart(UriPartial.Path);
        }

        /// <summary>
        /// Host and Content-Length come from the URI and the body. Authorization is left out when
        /// a redirect leads to another host.
        /// </summary>
        private HttpWebRequest CreateRequest(Uri theURI, bool theIsOtherHost) {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(theURI);
            request.Method = _method;
            request.AllowAutoRedirect = false;
            request.Timeout = ReadWriteTimeoutMillis;
            request.ReadWriteTimeout = ReadWriteTimeoutMillis;
            if (_useHTTP10) {
                request.ProtocolVersion = HttpVersion.Version10;
            }
            foreach (KeyValuePair<string, string> header in _requestHeaders) {
                switch (header.Key.ToLowerInvariant()) {
                    case "host":
                    case "content-length":
                        break;
                    case "range":
                        request.AddRange(_rangeFrom, _rangeTo);
                        break;
                    case "content-type":
                        request.ContentType = header.Value;
                        break;
                    case "user-agent":
                        request.UserAgent = header.Value;
                        break;
                    case "date":
                        request.Date = DateTime.ParseExact(header.Value, "r", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                        break;
                    case "authorization":
                        if (!theIsOtherHost) {
                            request.Headers[header.Key] = header.Value;
                        }
                        break;
                    default:
                        request.Headers[header.Key] = header.Value;
                        break;
                }
            }
            return request;
        }

        private bool SendBody(HttpWebRequest theRequest, Stream theBody, long theOffset, long theLength, DataTransferDelegate theDTD, Action<long> theProgress, ref FError error) {
            long bytesPerSecond = 0;
            if (theDTD != null) {
                HTTPThrottle throttle = theDTD.DataTransferDelegateHTTPThrottle();
                if (throttle != null && throttle.Type == HTTPThrottleType.Fixed && throttle.KBPS > 0) {
                    bytesPerSecond = (long)throttle.KBPS * 1000;
                }
            }
            // A throttled upload writes about a tenth of a second's worth at a time.
            int chunkSize = BUFSIZE;
            if (bytesPerSecond > 0 && bytesPerSecond / 10 < chunkSize) {
                chunkSize = (int)Math.Max(1, bytesPerSecond / 10);
            }
            byte[] buf = new byte[chunkSize];
            long sent = 0;
            Stopwatch stopwatch = Stopwatch.StartNew();
            try {
                theBody.Position = theOffset;
                using (Stream requestStream = theRequest.GetRequestStream()) {
                    while (sent < theLength) {
                        int toRead = (int)Math.Min(chunkSize, theLength - sent);
                        int read = theBody.Read(buf, 0, toRead);
                        if (read <= 0) {
                            error = new FError(GetErrorDomain(), -1, Describe() + ": request body ended after " + sent + " of " + theLength + " bytes");
                            return false;
                        }
                        requestStream.Write(buf, 0, read);
                        sent += read;
                        if (theDTD != null && !theDTD.DataTransferDidUploadBytes(read, ref error)) {
                            return false;
                        }
                        if (theProgress != null) {
                            theProgress(read);
                        }
                        if (bytesPerSecond > 0) {
                            long dueMillis = sent * 1000 / bytesPerSecond;
                            long aheadMillis = dueMillis - stopwatch.ElapsedMilliseconds;
                            if (aheadMillis > 0) {
                                Thread.Sleep((int)aheadMillis);
                            }
                        }
                    }
                }
            } catch (WebException e) {
                error = NetworkError(e);
                return false;
            } catch (IOException e) {
                log.Debug(Describe() + ": " + e);
                error = new FError(GetErrorDomain(), ERROR_NETWORK, Describe() + ": connection was closed while sending: " + e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// An HTTP error status is a response like any other; only a missing response is an error.
        /// </summary>
        private HttpWebResponse GetResponse(HttpWebRequest theRequest, ref FError error) {
            try {
                return (HttpWebResponse)theRequest.GetResponse();
            } catch (WebException e) {
                HttpWebResponse response = e.Response as HttpWebResponse;
                if (response != null) {
                    return response;
                }
                error = NetworkError(e);
                return null;
            }
        }

        private bool ReadResponseBody(HttpWebResponse theResponse, Stream theResponseBody, DataTransferDelegate theDTD, ref FError error) {
            long expected = theResponse.ContentLength;
            bool checkLength = expected >= 0 && !_method.Equals("HEAD") && ResponseCode != 204 && ResponseCode != 304;
            long received = 0;
            byte[] buf = new byte[BUFSIZE];
            try {
                using (Stream responseStream = theResponse.GetResponseStream()) {
                    while (true) {
                        int read = responseStream.Read(buf, 0, buf.Length);
                        if (read <= 0) {
                            break;
                        }
                        theResponseBody.Write(buf, 0, read);
                        received += read;
                        if (theDTD != null && !theDTD.DataTransferShouldContinue(ref error)) {
                            return false;
                        }
                    }
                }
            } catch (Exception e) when (e is IOException || e is WebException) {
                log.Debug(Describe() + ": " + e);
                if (checkLength) {
                    error = new FError(GetErrorDomain(), ERROR_CONTENT_LENGTH_MISMATCH, Describe() + ": connection was closed after " + received + " of " + expected + " bytes: " + e.Message);
                } else {
                    error = new FError(GetErrorDomain(), ERROR_NETWORK, Describe() + ": connection was closed while receiving: " + e.Message);
                }
                return false;
            }
            if (checkLength && received != expected) {
                error = new FError(GetErrorDomain(), ERROR_CONTENT_LENGTH_MISMATCH, Describe() + ": received " + received + " bytes but Content-Length is " + expected);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Describes the failure in words FError.IsTransientError recognises where it applies.
        /// </summary>
        private FError NetworkError(WebException e) {
            log.Debug(Describe() + ": " + e);
            string what;
            switch (e.Status) {
                case WebExceptionStatus.NameResolutionFailure:
                case WebExceptionStatus.ProxyNameResolutionFailure:
                    what = "host name could not be resolved";
                    break;
                case WebExceptionStatus.ConnectFailure:
                    what = "unable to connect";
                    break;
                case WebExceptionStatus.Timeout:
                    what = "request timed out";
                    break;
                case WebExceptionStatus.ConnectionClosed:
                case WebExceptionStatus.KeepAliveFailure:
                case WebExceptionStatus.ReceiveFailure:
                case WebExceptionStatus.SendFailure:
                    what = "connection was closed";
                    break;
                default:
                    what = e.Status.ToString();
                    break;
            }
            return new FError(GetErrorDomain(), ERROR_NETWORK, Describe() + ": " + what + " (" + e.Message + ")");
        }
    }
}
