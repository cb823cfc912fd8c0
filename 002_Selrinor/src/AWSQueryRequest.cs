/*
 * Sends an HTTP request to one URI and retries some failures. It returns an AWSQueryResponse for
 * any 2xx reply, or null with error set. Execute loops over ExecuteOnce, which uses a fresh
 * HTTPConnection on each attempt. ExecuteOnce reports 404 as code -2 and turns any other non-2xx
 * body into an FError through AWSQueryError, using the HTTP status as the code. The loop ends on
 * success, not-found or a failure it does not retry. HTTP 500 and connection resets are retried at
 * once; 503 and transient errors are retried after a growing sleep. The OpDelegate can stop the
 * loop between attempts.
 */
using System;
using System.IO;
using System.Threading;

namespace Selrinor
{
    public class AWSQueryRequest
    {
        static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Sleep sequence for sleeping retries: 500, 1000, 2000, 4000, then 5000 ms for each later
        /// attempt.
        /// </summary>
        const int INITIAL_RETRY_SLEEP_MILLISECONDS = 500;
        const int RETRY_SLEEP_GROWTH_FACTOR = 2;
        const int MAX_RETRY_SLEEP_MILLISECONDS = 5000;

        string _method;
        Uri _uri;

        public AWSQueryRequest(string theMethod, Uri theURI)
        {
            this._method = theMethod;
            this._uri = theURI;
        }

        public string GetErrorDomain()
        {
            return "AWSQueryRequestErrorDomain";
        }

        public AWSQueryResponse Execute(OpDelegate theOD, ref FError error)
        {
            // Kept across loop passes so the backoff keeps growing over a run of failures.
            int retrySleepMS = INITIAL_RETRY_SLEEP_MILLISECONDS;
            AWSQueryResponse ret = null;
            while (true)
            {
                bool shouldRetry = false;
                bool shouldSleep = false;
                ret = this.ExecuteOnce(ref error);
                // Not found (-2, set by ExecuteOnce for 404) ends the loop at once, because
                // retrying cannot change it.
                if (ret != null || error.IsErrorWithDomainAndCode(GetErrorDomain(), -2))
                {
                    break;
                }
                if (error.UserInfo.GetInt("HTTPStatusCode") == 500)
                {
                    shouldRetry = true;
                }
                else if (error.IsConnectionResetError())
                {
                    shouldRetry = true;
                }
                else if (error.IsErrorWithDomainAndCode(GetErrorDomain(), 503))
                {
                    shouldRetry = true;
                    shouldSleep = true;
                }
                else if (error.IsTransientError())
                {
                    shouldRetry = true;
                    shouldSleep = true;
                }
                else
                {
                    log.Error(this._method + " " + this._uri + ": " + error);
                    break;
                }
                // There is no attempt limit. With a null theOD, a run of retryable errors goes on
                // until one attempt succeeds or fails in a way that is not retried.
                if (!shouldRetry || theOD != null && !theOD.OpShouldContinue(ref error))
                {
                    break;
                }
                if (shouldSleep)
                {
                    log.Info("sleeping " + retrySleepMS.ToString() + " ms before retrying");
                    Thread.Sleep(retrySleepMS);
                    // Doubling after each sleep, capped at the maximum: 4000 becomes 8000, which
                    // is then cut to 5000.
                    retrySleepMS *= RETRY_SLEEP_GROWTH_FACTOR;
                    if (retrySleepMS > MAX_RETRY_SLEEP_MILLISECONDS)
                    {
                        retrySleepMS = MAX_RETRY_SLEEP_MILLISECONDS;
                    }
                }
                if (shouldRetry)
                {
                    log.Info("retrying " + this._method + " " + this._uri + " (got error " + error + ")");
                }
            }
            return ret;
        }

        AWSQueryResponse ExecuteOnce(ref FError error)
        {
            HTTPConnection httpConn = new HTTPConnection(this._uri, this._method);
            httpConn.SetRequestHostHeader();
            log.Debug(this._method + " " + this._uri);

            using (MemoryStream targetStream = new MemoryStream())
            {
                // A transport failure returns null with whatever error ExecuteRequest reported.
                // Execute then decides whether to retry.
                if (!httpConn.ExecuteRequest(null, 0, 0, targetStream, null, ref error))
                {
                    return null;
                }

                byte[] responseBody = targetStream.ToArray();
                int responseCode = httpConn.ResponseCode;

                // Any 2xx code counts as success, not just 200.
                if (responseCode >= 200 && responseCode <= 299)
                {
                    log.Debug("HTTP " + responseCode + "; returning response length=" + responseBody.Length);
                    return new AWSQueryResponse(responseCode, httpConn.ResponseHeaders, responseBody);
                }
                if (responseCode == 404)
                {
                    error = new FError(GetErrorDomain(), -2, _uri + " not found");
                    log.Debug("returning not-found error");
                    return null;
                }
                if (responseCode == 405)
                {
                    log.Error(_uri + " 405 error");
                    error = new FError(GetErrorDomain(), -17, _uri + " 405 error");
                }
                // Non-2xx codes other than 404 reach this line, including 405, 500 and 503. Their
                // bodies are expected to be the XML error format.
                AWSQueryError badResponseError = new AWSQueryError(GetErrorDomain(), responseCode, responseBody);
                error = badResponseError.GetError();
                return null;
            }
        }
    }
}
