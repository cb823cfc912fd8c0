/*
 * Turns a failed Graph HTTP response into an FError. A JSON body is parsed for error.message and
 * localizedMessage, and every field of the error object, plus Retry-After, is copied into
 * UserInfo. Status codes are mapped 403 to -12 and 404 to -2, and the error code quotaLimitReached
 * becomes -43. A body that isn't JSON, or can't be parsed, falls back to a plain "HTTP error"
 * FError that still maps 404 to -2.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Reflection;

namespace Selrinor {
	public class MSGraphErrorResult {
		public MSGraphErrorResult(string theAction, HTTPConnection theConn, MemoryStream theResponse, string theContentType, int theHTTPStatusCode) {
			_myError = ParseError(theAction, theConn, theResponse, theContentType, theHTTPStatusCode);
			// The fallback means Error is never null after construction.
			if (_myError == null) {
				if (theHTTPStatusCode == 404) {
					theHTTPStatusCode = -2;
				}
				_myError = new FError(MSGraph.ErrorDomain, theHTTPStatusCode, theAction + ": HTTP error " + theHTTPStatusCode);
			}
		}

		public FError Error {
			get {
				return _myError;
			}
		}
		
		private FError ParseError(string theAction, HTTPConnection theConn, MemoryStream theResponse, string theContentType, int theHTTPStatusCode) {
			// A prefix test, so a content type such as "application/json; charset=utf-8" also
			// counts as JSON.
			if (theContentType.StartsWith("application/json")) {
				try {
					string errorResponseString = Encoding.UTF8.GetString(theResponse.ToArray());
					log.Debug("MSGraph error response: " + errorResponseString);
					JToken json = JToken.Parse(errorResponseString);
					string message = null;
					if (json["error"] != null && json["error"]["message"] != null) {
						string errorMessage = json["error"]["message"].Value<string>();
						if (json["error"]["localizedMessage"] != null) {
							string localizedErrorMessage = json["error"]["localizedMessage"].Value<string>();
							message = theAction + ": " + errorMessage + " (" + localizedErrorMessage + ")";
						} else {
							message = theAction + ": " + errorMessage;
						}
					}

					// Without error.message the text falls back to "HTTP error <status>" and no
					// longer includes theAction.
					if (message == null) {
						message = "HTTP error " + theHTTPStatusCode;
					}

					int errorCode = theHTTPStatusCode;
					if (theHTTPStatusCode == 403) {
						errorCode = -12;
					} else if (theHTTPStatusCode == 404) {
						errorCode = -2;
					}

					UserInfo userInfo = new UserInfo();

					if (json["error"] != null) {
						// Values are stored using JToken.ToString, so a string such as code is
						// stored as plain text and a nested object is stored as its JSON text.
						foreach (System.Collections.Generic.KeyValuePair<string, JToken> pair in json["error"] as JObject) {
							string name = pair.Key;
							JToken val = pair.Value;
							userInfo.Put(name, val.ToString());
						}
						if ((userInfo.GetString("code") != null) && userInfo.GetString("code").Equals("quotaLimitReached")) {
							// quotaLimitReached overrides the status mapping, even for a 403 or a
							// 404.
							errorCode = -43;
						}
					}
					if (theConn.ResponseHeaders.ContainsKey("Retry-After")) {
						userInfo.Put("Retry-After", theConn.ResponseHeaders["Retry-After"]);
					}

					userInfo.Put("NSLocalizedDescription", message);
					return new FError(MSGraph.ErrorDomain, errorCode, message, userInfo);
				} catch (Exception exc) {
					// After a parsing failure the method returns null, so the constructor builds
					// the generic error.
					log.Error("error parsing MSGraph error data: " + exc.Message);
				}
			} else {
				log.Debug("unexpected content type for error: " + theContentType);
				try {
					log.Debug("response body: " + Encoding.UTF8.GetString(theResponse.ToArray()));
				}
				catch (Exception exc) {
					log.Debug("failed to parse " + theContentType + " response body: " + exc.Message);
				}
			}

			return null;
		}
		
		static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		
		FError _myError;
	}
}
