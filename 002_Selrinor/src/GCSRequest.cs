using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;

namespace Selrinor
{
	/// <summary>
	/// See https://developers.google.com/storage/docs/json_api/v1
	/// </summary>
	public class GCSRequest {
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private const int UnEscapeDotsAndSlashes = 0x2000000;
		private const double INITIAL_RETRY_SLEEP = 1.0; // These are for 500, 503, connection timeouts, etc. not auth or quota errors.
		private const double RETRY_SLEEP_GROWTH_FACTOR = 2.0;
		private const double MAX_RETRY_SLEEP = 16.0;
		/// <summary>
		/// Execute counts only failures in the Google Cloud Storage error domain and gives up once
		/// the count exceeds this limit, so at most seven such attempts run.
		/// </summary>
		private const int MAX_RETRIES = 6;
		private const double MAX_RETRY_DURATION_SECONDS = 600.0; // max retry time for 500, 503, connection timeouts, etc. not auth or quota errors.
		
		public static void LeaveDotsAndSlashesEscaped(Uri uri)
		{
			if (uri == null)
			{
				throw new ArgumentNullException("uri");
			}
			// Uses reflection to reach the private parser held by this Uri and clear its
			// UnEscapeDotsAndSlashes flag. If the runtime's Uri or UriParser lacks the m_Syntax or
			// m_Flags field, it throws MissingFieldException instead.
			System.Reflection.FieldInfo fieldInfo = uri.GetType().GetField("m_Syntax", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
			if (fieldInfo == null)
			{
				throw new MissingFieldException("'m_Syntax' field not found");
			}
			object uriParser = fieldInfo.GetValue(uri);
			fieldInfo = typeof(UriParser).GetField("m_Flags", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
			if (fieldInfo == null)
			{
				throw new MissingFieldException("'m_Flags' field not found");
			}
			object uriSyntaxFlags = fieldInfo.GetValue(uriParser);
			// Clear the flag that we don't want
			uriSyntaxFlags = (int)uriSyntaxFlags & ~UnEscapeDotsAndSlashes;
			fieldInfo.SetValue(uriParser, uriSyntaxFlags);
		}

		private string method;
		private Uri uri;
		private GoogleAccessTokenGenerator _accessTokenGenerator;
		private Dictionary<string, string> extraRequestHeaders = new Dictionary<string, string>();
		/// <summary>
		/// A value of -1 means no range. AddRange sets both ends, and ExecuteOnce sends a range
		/// only when rangeFrom is 0 or more.
		/// </summary>
		private long rangeFrom = -1;
		private long rangeTo;

		private int httpResponseCode;
		
		public GCSRequest(string theMethod, string thePath, string theQueryString, GoogleAccessTokenGenerator theAccessTokenGenerator) {
			this.method = theMethod;
			if (theQueryString != null) {
				if (theQueryString.StartsWith("?")) {
					throw new Exception("query string may not start with ?");
				}
				thePath = thePath + "?" + theQueryString;
			}
			String uriString = "https://www.googleapis.com" + thePath;
			this.uri = new Uri(uriString);
			// Must run before ExecuteOnce hands this Uri to HTTPConnection.
			LeaveDotsAndSlashesEscaped(this.uri);
			_accessTokenGenerator = theAccessTokenGenerator;
		}
		
		public void SetRequestHeader(string theName, string theValue) {
			// Dictionary.Add throws ArgumentException if the same header name is set twice.
			extraRequestHeaders.Add(theName, theValue);
		}
		
		public void AddRange(long from, long to) {
			rangeFrom = from;
			rangeTo = to;
		}

		public bool Execute(MemoryStream theRequestBody, long offset, long length, MemoryStream theResponseBody, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
			bool ret = false;
			double sleepSeconds = INITIAL_RETRY_SLEEP;
			int numAttempts = 0;
			DateTime startDateUTC = DateTime.UtcNow;
			while (true) {
				bool shouldRetry = false;
				bool shouldSleepFirst = false;
				// Each attempt starts from an empty response body. Without this, a retry would
				// fail ExecuteOnce's check that the stream is empty.
				Streams.SetLengthAndPositionToZero(theResponseBody);
				if (ExecuteOnce(theRequestBody, offset, length, theResponseBody, theOD, theDTD, ref error)) {
					ret = true;
					break;
				}
				
				// Don't retry 404 responses because we will get 404s looking for versions arq_folder_/ and arq_backupfolder_
				if (error.IsErrorWithDomainAndCode(GoogleCloudStorage.GetErrorDomain(), -2)) {
					break;
				}
				
				if (error.IsTransientError()) {
					shouldRetry = true;
					shouldSleepFirst = true;
				}
				
				bool retryAfterAuthError = false;
				// A 401 gets a fresh token and retries at once without sleeping. If the token
				// request fails, its error replaces the 401 and the loop ends.
				if (error.IsErrorWithDomainAndCode(GoogleCloudStorage.GetErrorDomain(), 401)) {
					string s = this._accessTokenGenerator.NewAccessToken(theOD, ref error);
					if (s == null) {
						log.Error("failed to get new access token: " + error);
						break;
					}
					shouldRetry = true;
					retryAfterAuthError = true;
				}
				bool isISE = error.IsErrorWithDomainAndCode(GoogleCloudStorage.GetErrorDomain(), 500) 
				|| error.IsErrorWithDomainAndCode(GoogleCloudStorage.GetErrorDomain(), 429)
				;
				bool isContentLengthMismatch = error.Code == -135;
				// A 500, a 429, a -135 code in any domain and the retry after a 401 all go on
				// without asking theOD. Any other error is retried only if it was transient, theOD
				// is not null and theOD agrees to continue.
				if (!isISE && !isContentLengthMismatch && !retryAfterAuthError) {
					if (!shouldRetry || theOD == null || !theOD.OpShouldContinue(ref error)) {
						log.Error("request failed and no retry requested: " + method + " " + uri + ": " + error);
						break;
					}
				}
				
				// Errors from other domains, such as connection errors, do not count toward
				// MAX_RETRIES.
				if (error.Domain.Equals(GoogleCloudStorage.GetErrorDomain())) {
					numAttempts++;
				}
				if (numAttempts > MAX_RETRIES) {
					log.Error("retried " + numAttempts + " times; giving up: " + method + " " + uri + ": " + error);
					break;
				}
				
				bool isNetworkError = error.IsErrorWithDomainAndCode(HTTPConnection.GetErrorDomain(), -138);
				double timeSinceStart = (DateTime.UtcNow - startDateUTC).TotalSeconds;
				// The 600-second cap is measured from the first attempt and does not apply to
				// HTTPConnection's -138 error.
				if (!isNetworkError && timeSinceStart > MAX_RETRY_DURATION_SECONDS) {
					log.Error("retried for " + timeSinceStart + " seconds; giving up: " + method + " " + uri + ": " + error);
					break;
				}
				
				// Only transient errors sleep before the retry. Trace: the sleeps are 1, 2, 4, 8,
				// 16 and then 16 seconds, each plus up to one random second, because the base
				// doubles after each sleep and is capped at MAX_RETRY_SLEEP.
				if (shouldSleepFirst) {
					double sleepTime = sleepSeconds + new Random().NextDouble();
					log.Debug("sleeping " + (int)sleepTime + " seconds before retrying");
					Thread.Sleep((int)(sleepTime * 1000.0));
					sleepSeconds *= RETRY_SLEEP_GROWTH_FACTOR;
					if (sleepSeconds > MAX_RETRY_SLEEP) {
						sleepSeconds = MAX_RETRY_SLEEP;
					}
				}
				log.Info("retrying " + method + " " + uri + " (got error " + error + ")");
			}
			return ret;
		}
		
		/// <summary>
		/// Holds the status of the most recent attempt that got a response, and 0 until one does.
		/// </summary>
		public int getResponseCode() {
			return httpResponseCode;
		}
		
		private bool ExecuteOnce(MemoryStream theRequestBody, long offset, long length, MemoryStream theResponseBody, OpDelegate theOD, DataTransferDelegate theDTD, ref FError error) {
			if (theResponseBody.Length > 0 || theResponseBody.Position > 0) {
				error = new FError(GoogleCloudStorage.GetErrorDomain(), -1, "GCSRequest response stream length must be 0");
				return false;
			}
			
			// AccessToken must be generated when access token is stale
			string accessToken = this._accessTokenGenerator.NewOrExistingAccessToken(theOD, ref error);
			if (accessToken == null) {
				return false;
			}
			HTTPConnection conn = new HTTPConnection(this.uri, method);
			DateTime date = DateTime.UtcNow;
			conn.SetRequestDateUtc(date);
			
			foreach (string key in extraRequestHeaders.Keys) {
				conn.SetRequestHeader(key, extraRequestHeaders[key]);
			}
			// Authorization is set after the extra headers.
			conn.SetRequestHeader("Authorization", ("Bearer " + accessToken));
			
			if (rangeFrom >= 0) {
				conn.AddRange(rangeFrom, rangeTo);
			}
			
			log.Debug("GCSREQUEST " + method + " " + uri);
			if (!conn.ExecuteRequest(theRequestBody, offset, length, theResponseBody, theDTD, ref error)) {
				return false;
			}
			
			httpResponseCode = conn.ResponseCode;
			// Any 2xx status counts as success and leaves the body in theResponseBody.
			if (httpResponseCode >= 200 && httpResponseCode <= 299) {
				log.Debug("HTTP " + httpResponseCode + "; returning response length=" + theResponseBody.Length);
				return true;
			}
			
			// A 404 gets its own error with the request path, and its body is not parsed.
			if (httpResponseCode == 404) {
				error = new FError(GoogleCloudStorage.GetErrorDomain(), -2, uri.AbsolutePath + " not found");
				return false;
			}
			
			GCSErrorResult errorResult = new GCSErrorResult(method + " " + uri, theResponseBody.ToArray(), conn.GetResponseHeaderForKey("Content-Type"), httpResponseCode);
			error = errorResult.Error;
			return false;
		}
	}
}
