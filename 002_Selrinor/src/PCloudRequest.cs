/*
 * Performs one pCloud HTTPS call with retries. The caller sets method and URL, and optionally
 * extra headers, a range, HTTP/1.0 or a skipped JSON check, before calling Execute. Execute loops
 * over ExecuteOnce, which runs one exchange through HTTPConnection, checks a requested range
 * length, fails on transient pCloud result codes and maps HTTP statuses to error codes. Execute
 * stops on success, on not-found, or when the error is neither retryable nor allowed by the
 * OpDelegate, sleeping with growing, jittered backoff before transient retries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Net;
using log4net;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
    public class PCloudRequest
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Backoff starts at 1 second, doubles after each transient retry and caps at 16, plus up
        /// to 1 second of random jitter: sleeps run about 1, 2, 4, 8, 16, 16 seconds.
        /// </summary>
        const double INITIAL_RETRY_SLEEP = 1.0;
        const double RETRY_SLEEP_GROWTH_FACTOR = 2.0;
        const double MAX_RETRY_SLEEP = 16.0;
        /// <summary>
        /// Execute checks the count before incrementing it, so up to 21 retries, 22 attempts in
        /// all, happen before it gives up.
        /// </summary>
        const int MAX_RETRIES = 20;

        string _method;
        string _url;
        string _accessToken;
        Dictionary<string, string> _extraRequestHeaders = new Dictionary<string, string>();
        Dictionary<string, string> _responseHeaders = new Dictionary<string, string>();
        int _responseCode;
        /// <summary>
        /// -1 means no range requested; only SetRangeHeader changes these.
        /// </summary>
        long _rangeFrom = -1;
        long _rangeTo = -1;
        bool _checkJSONResultForTransientErrors = true;
        bool _useHTTP10 = false;

        public PCloudRequest(string theMethod, string theHostname, string theURI, string theAccessToken)
        {
            _method = theMethod;
            // theURI is appended directly to the host, so it must start with a slash and carry any
            // query string already encoded.
            _url = "https://" + theHostname + theURI;
            _accessToken = theAccessToken;
        }

        public string GetErrorDomain()
        {
            return "PCloudRequestErrorDomain";
        }

        /// <summary>
        /// Example: 4000 and 5999 are transient; 2004 is not and is left for the caller to handle.
        /// </summary>
        public static bool IsTransientResultCode(int theResultCode)
        {
            // pCloud result codes in the 4000-5999 range are treated as transient.
            return theResultCode >= 4000 && theResultCode <= 5999;
        }

        /// <summary>
        /// Needed when the reply body is not JSON, such as downloaded file content.
        /// </summary>
        public void SetSkipJSONResultCheck()
        {
            _checkJSONResultForTransientErrors = false;
        }

        public void SetHTTPProtocol10()
        {
            _useHTTP10 = true;
        }

        /// <summary>
        /// Range is rejected because it is kept in _rangeFrom/_rangeTo and applied through
        /// HTTPConnection.AddRange; adding the same name twice throws from Dictionary.Add.
        /// </summary>
        public void SetRequestHeader(string theName, string theValue)
        {
            if (theName.Equals("Range"))
            {
                throw new Exception("use SetRangeHeader method to set range");
            }
            _extraRequestHeaders.Add(theName, theValue);
        }

        public void SetRangeHeader(long theFrom, long theTo)
        {
            _rangeFrom = theFrom;
            _rangeTo = theTo;
        }

        public bool Execute(MemoryStream theRequestBody, long offset, long length, MemoryStream theResponseBody, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error)
        {
            bool ret = false;
            double retrySleep = INITIAL_RETRY_SLEEP;
            int numRetries = 0;
            while (true)
            {
                // Execute request

                bool bRetry = false;
                bool bTransient = false;

                // ExecuteOnce refuses a non-empty response stream, so each attempt starts empty
                // and partial bodies from failed attempts are dropped.
                Streams.SetLengthAndPositionToZero(theResponseBody);
                if (ExecuteOnce(theRequestBody, offset, length, theResponseBody, theDTD, ref error))
                {
                    ret = true;
                    break;
                }
                else if (error.IsErrorWithDomainAndCode(GetErrorDomain(), -2))   // -2 = item not found
                {
                    // -2 is mapped from HTTP 404; retrying cannot help, so the loop stops without
                    // consulting theOD.
                    break;
                }
                else if (error.IsTransientError())
                {
                    bRetry = true;
                    bTransient = true;
                }

                // HTTP 500, 429 and code -135 retry without asking theOD; other failures retry
                // only when transient and theOD says to continue. Only transient failures sleep,
                // so a non-transient 500 or 429 is retried at once.
                bool bCanRetry = (error.IsErrorWithDomainAndCode(GetErrorDomain(), 500) ||
                                  error.IsErrorWithDomainAndCode(GetErrorDomain(), 429) ||
                                  error.Code == -135); // 429 = Too Many Requests

                if (!bCanRetry)
                {
                    if (!bRetry || theOD == null || !theOD.OpShouldContinue(ref error))
                    {
                        log.Error("request failed and no retry requested: " + _method + " " + _url + ": " + error);
                        break;
                    }
                }

                if (numRetries > MAX_RETRIES)
                {
                    log.Error("retried " + numRetries + " times; giving up: " + _method + " " + _url + ": " + error);
                    break;
                }
                ++numRetries;

                if (bTransient)
                {
                    // A new Random each time adds between 0 and 1 second of jitter to the base
                    // sleep.
                    double sleepBackoff = retrySleep + (new Random()).NextDouble();
                    log.Info("sleeping " + sleepBackoff + " seconds before retrying");
                    Thread.Sleep((int)(sleepBackoff * 1000));
                    retrySleep *= RETRY_SLEEP_GROWTH_FACTOR;
                    if (retrySleep > MAX_RETRY_SLEEP)
                    {
                        retrySleep = MAX_RETRY_SLEEP;
                    }
                }
                log.Info("retrying " + _method + " " + _url + " (got error " + error.ToString() + ")");
            }

            return ret;
        }

        public int getResponseCode()
        {
            return _responseCode;
        }

        //MARK: - Private

        bool ExecuteOnce(MemoryStream theRequestBody, long offset, long length, MemoryStream theResponseBody, DataTransferDelegate theDTD, ref FError error)
        {
            // Appending to leftover data would break both the range-length check and JSON parsing.
            if (theResponseBody.Length > 0 || theResponseBody.Position > 0)
            {
                error = new FError(GetErrorDomain(), -1, "PCloudRequest response stream length must be 0");
                return false;
            }

            Uri uri = new Uri(_url);
            HTTPConnection httpConn = new HTTPConnection(uri, _method);
            if (_useHTTP10)
            {
                httpConn.SetHTTPProtocol10();
            }
            DateTime date = DateTime.UtcNow;
            httpConn.SetRequestDateUtc(date);

            if (theRequestBody != null)
            {
                // Content-Length is the slice length, not the stream length, since only
                // offset..offset+length-1 is sent.
                httpConn.SetRequestHeader("Content-Length", length.ToString());
            }

            foreach (string name in _extraRequestHeaders.Keys)
            {
                httpConn.SetRequestHeader(name, _extraRequestHeaders[name]);
            }
            httpConn.SetRequestHeader("Authorization", "Bearer " + _accessToken);
            if (_rangeFrom >= 0 && _rangeTo > 0)
            {
                httpConn.AddRange(_rangeFrom, _rangeTo);
            }

            log.Debug(_method + " " + _url.ToString());

            if (!httpConn.ExecuteRequest(theRequestBody, offset, length, theResponseBody, theDTD, ref error))
            {
                return false;
            }

            _responseCode = httpConn.ResponseCode;
            if (_responseCode >= 200 && _responseCode <= 299)
            {
                // A ranged request must return exactly the range size: 50 bytes for 100..149. Any
                // other length fails with -1.
                if (_rangeFrom >= 0 && theResponseBody.Length != _rangeTo - _rangeFrom + 1)
                {
                    error = new FError(GetErrorDomain(), -1, "wrong length received");
                    return false;
                }

                // Inner pCloud result-code check: pCloud returns HTTP 200 with a
                // JSON body containing `result != 0` for application-level errors.
                // Only parse when checking is enabled.
                if (_checkJSONResultForTransientErrors)
                {
                    FError jsonError = null;
                    JObject joss = JSONSerialization.JObjectWithData(theResponseBody.ToArray(), ref jsonError);
                    if (joss != null)
                    {
                        int result = JObjects.IntValue(joss, "result");
                        // Only transient codes fail here so that Execute retries them; other
                        // non-zero results pass as success for PCloud.PCloudJSONResponse to
                        // report, and a body that does not parse as JSON also passes.
                        if (result != 0 && IsTransientResultCode(result))
                        {
                            string message = JObjects.StringValue(joss, "error");
                            if (message == null)
                            {
                                message = "pCloud error " + result;
                            }
                            log.Debug("pCloud " + _method + " " + _url + " transient result " + result + ": " + message);
                            error = new FError(GetErrorDomain(), result, message);
                            return false;
                        }
                    }
                }

                log.Debug("HTTP " + _responseCode + "; returning response length=" + theResponseBody.Length);
                return true;
            }

            // Map HTTP status -> Arq error codes
            int ec = _responseCode;
            if (_responseCode == 403)
            {
                ec = -12;
            }
            else if (_responseCode == 404)
            {
                ec = -2;
            }
            else if (_responseCode == 401)
            {
                ec = -26;
            }

            error = new FError(GetErrorDomain(), ec, _method + " " + _url + ": HTTP error " + _responseCode);
            return false;
        }
    }
}
