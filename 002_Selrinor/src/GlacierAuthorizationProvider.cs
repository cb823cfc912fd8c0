/*
 * Signs a Glacier request for AWS Signature Version 4 by reading back the headers already on the
 * connection. It first sets x-amz-date and x-amz-content-sha256, so those two are signed along
 * with everything else. It then builds a canonical request from the method, path, sorted query,
 * canonical headers and payload hash. Its hash, with the date and scope, forms the string to sign,
 * which the signer turns into a signature. Authorization is set last, after the header list was
 * read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Selrinor {
    /// <summary>
    /// Signs Glacier requests with AWS Signature Version 4 (service "glacier"). Every header the
    /// request carries when it is signed is signed; the key chain comes from LocalGlacierSigner.
    /// </summary>
    public class GlacierAuthorizationProvider {
        /// <summary>
        /// Goes into the Credential part of the Authorization header; the secret key is held only
        /// by the signer.
        /// </summary>
        private string _accessKey;
        private GlacierSigner _signer;

        public GlacierAuthorizationProvider(string theAccessKey, string theSecretKey) {
            _accessKey = theAccessKey;
            _signer = new LocalGlacierSigner(theSecretKey);
        }

        /// <summary>
        /// Sets x-amz-date and x-amz-content-sha256 from the arguments, then Authorization.
        /// </summary>
        public void SetAuthorizationOnHTTPConnection(HTTPConnection theConn, string theRegionName, string thePayloadSHA256, DateTime theNowUtc) {
            // The day part of the same timestamp sent in x-amz-date; it appears in the scope and
            // in the signer's key derivation, so the two cannot disagree.
            string dateStamp = theNowUtc.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            theConn.SetRequestHeader("x-amz-date", theNowUtc.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture));
            theConn.SetRequestHeader("x-amz-content-sha256", thePayloadSHA256);

            // Names are lowercased and sorted ordinally; two names that differ only in case end up
            // as one entry with the later value. Only leading and trailing whitespace is trimmed
            // from values.
            SortedDictionary<string, string> headers = new SortedDictionary<string, string>(StringComparer.Ordinal);
            foreach (string key in theConn.GetRequestHeaderKeys()) {
                headers[key.ToLowerInvariant()] = theConn.GetRequestHeader(key).Trim();
            }
            StringBuilder canonicalHeaders = new StringBuilder();
            foreach (KeyValuePair<string, string> header in headers) {
                canonicalHeaders.Append(header.Key).Append(':').Append(header.Value).Append('\n');
            }
            // For headers x-amz-content-sha256, x-amz-date and x-amz-glacier-version this gives
            // "x-amz-content-sha256;x-amz-date;x-amz-glacier-version".
            string signedHeaders = string.Join(";", headers.Keys);

            // The header block already ends with '\n', so the extra '\n' leaves the blank line
            // before the signed-header list. The path is the URI's already escaped form.
            string canonicalRequest = theConn.Method + "\n"
                + theConn.URI.AbsolutePath + "\n"
                + CanonicalQueryString(theConn.URI) + "\n"
                + canonicalHeaders.ToString() + "\n"
                + signedHeaders + "\n"
                + thePayloadSHA256;
            string scope = dateStamp + "/" + theRegionName + "/glacier/aws4_request";
            // The timestamp is read back from the header set above so it matches the value sent
            // byte for byte.
            string stringToSign = "AWS4-HMAC-SHA256\n"
                + theConn.GetRequestHeader("x-amz-date") + "\n"
                + scope + "\n"
                + SHA256Hash.HashData(Encoding.UTF8.GetBytes(canonicalRequest));
            string signature = _signer.SignString(stringToSign, dateStamp, theRegionName, "glacier");
            theConn.SetRequestHeader("Authorization", "AWS4-HMAC-SHA256 Credential=" + _accessKey + "/" + scope + ",SignedHeaders=" + signedHeaders + ",Signature=" + signature);
        }

        /// <summary>
        /// Query parameters sorted by name; the URI's encoding is kept as it is.
        /// </summary>
        private static string CanonicalQueryString(Uri theURI) {
            // Example: "?b=2&a" becomes "b=2&a", then pairs "b=2" and "a=", sorted to "a=&b=2". No
            // query gives "".
            string query = theURI.Query;
            if (query.StartsWith("?")) {
                query = query.Substring(1);
            }
            if (query.Length == 0) {
                return "";
            }
            List<string> pairs = new List<string>();
            foreach (string pair in query.Split('&')) {
                pairs.Add(pair.Contains("=") ? pair : pair + "=");
            }
            // The sort compares whole "name=value" strings ordinally, so repeated names end up
            // ordered by value.
            pairs.Sort(StringComparer.Ordinal);
            return string.Join("&", pairs);
        }
    }
}
