/*
 * Signs a request URL with HMAC-SHA256, keyed by the UTF-8 bytes of the secret, and returns the
 * digest as Base64.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Selrinor {
	// based on http://docs.aws.amazon.com/general/latest/gr/signature-version-2.html
	public class SignatureV2Provider {
		private byte[] secretKeyData;
		
		public SignatureV2Provider(string theSecretKey) {
			this.secretKeyData = UTF8Encoding.UTF8.GetBytes(theSecretKey);
		}
		
		public string GetSignature(string theHTTPMethod, Uri theURL) {
			// The string to sign is the method, lowercased host, path and query joined by
			// newlines, such as "GET\nsqs.us-east-1.amazonaws.com\n/\nAction=List"; the query is
			// taken from the Uri as-is after dropping its leading question mark, with no sorting
			// done here.
			StringBuilder sb = new StringBuilder();
			sb.Append(theHTTPMethod);
			sb.Append("\n");
			sb.Append(theURL.Host.ToLower());
			sb.Append("\n");
			string path = theURL.AbsolutePath;
			if (path.Length == 0) {
				path = "/";
			}
			sb.Append(path);
			sb.Append("\n");
			string queryString = theURL.Query;
			if (queryString.StartsWith("?")) {
				queryString = queryString.Substring(1);
			}
			sb.Append(queryString);
			
			byte[] signature = null;
			using (HMACSHA256 hmacsha256 = new HMACSHA256(this.secretKeyData)) {
				signature = hmacsha256.ComputeHash(UTF8Encoding.UTF8.GetBytes(sb.ToString()));
			}
			return Bytes.EncodeBase64(signature);
		}
	}
}
