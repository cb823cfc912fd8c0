/*
 * Turns the body of a failed Google Cloud Storage response into an FError in the
 * GoogleCloudStorage error domain. A JSON body supplies the message and the code. Any other body
 * falls back to a generic message whose code is the HTTP status.
 */
using Newtonsoft.Json.Linq;
using log4net;
using System.Text;
using System.Reflection;

namespace Selrinor
{
	/// <summary>
	/// Helper class for determining the error from a response body that is known
	/// to have resulted in an HTTP error.
	/// </summary>
	public class GCSErrorResult {
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private FError myError;
		
		/// <summary>
		/// Example: action "GET /x" with status 503 and a text/html body gives code 503 and the
		/// message "GET /x: HTTP error 503".
		/// </summary>
		public GCSErrorResult(string theAction, byte[] theData, string theContentType, int theHTTPStatusCode) {			
			myError = GCSError(theAction, theData, theContentType, theHTTPStatusCode);
			if (myError == null) {
				myError = new FError(GoogleCloudStorage.GetErrorDomain(), theHTTPStatusCode, theAction + ": " + "HTTP error " + theHTTPStatusCode.ToString());
			}
		}

		public FError Error {
			get {
				return myError;
			}
		}

		private FError GCSError(string theAction, byte[] theData, string theContentType, int theHTTPStatusCode) {
			if (theContentType != null && theContentType.StartsWith("application/json")) {
				string s = Encoding.UTF8.GetString(theData);
				log.Debug("google cloud storage response json: " + s);
				JToken json = JObject.Parse(s);
				JToken errorJson = json["error"];
				
				string message = errorJson.Value<string>("message");
				int code = errorJson.Value<int>("code");
				// A 403 or 404 status overrides whatever code the body carries. The value -2 is
				// the same code GCSRequest gives a 404, and Execute does not retry that code.
				if (theHTTPStatusCode == 403) {
					code = -12;
				}
				else if (theHTTPStatusCode == 404) {
					code = -2;
				}
				return new FError(GoogleCloudStorage.GetErrorDomain(), code, message);
			}
			return null;
		}
	}
}
